/*
 * Builds a control-parameters XML string for the drive, writes it into the system model's
 * ControlParameters attribute and returns it as the service result. ExecuteService first checks
 * for an Ethernet option card through the O1CT and O2CT values in the RAM configuration of the
 * DeviceParameters model. It then loads that RAM configuration into a field, which
 * ReadParmeterFromModel reads, so the load must come before the parameter reads. The addressing
 * parameters are read into a dictionary, and the XML is assembled from two stored fragments. Any
 * failed step leaves the default result.
 */
using System;
using System.Collections.Generic;

using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;

using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;

using DD.SysDev.Architecture;
using DD.SysDev;

namespace ATV71Dtm.Drive.DeviceServices.Common.ControlParametersServices
{
	[DefaultService(true)]
	public class GetCurrentControlParameters : InputService
	{
		private const string ServiceId = "GetCurrentControlParameters";
		private const string VALUE = "Value";
		/// <summary>
		/// Set by GetEthernetIPRamConfiguration in each ExecuteService call and read by
		/// ReadParmeterFromModel; if the model cannot be found, it keeps whatever value it had
		/// before.
		/// </summary>
		private IConfiguration ethernetIpRamConfiguration;
		private DeviceBrick _deviceBrick;
		/// <summary>
		/// Values of O1CT or O2CT that count as an Ethernet card; both slots are checked against
		/// this one list.
		/// </summary>
		private List<string> O1CTParameterSupportedValues = new List<string> { "ETHIP", "ETH", "PNT", "ETHRS", "ECAT" };

		#region  Service methods overloading.
		public GetCurrentControlParameters(DeviceBrick serviceOwner) : base(ServiceId, serviceOwner)
		{
			_deviceBrick = serviceOwner;
		}

		/// <summary>
		/// Parameters and results pass through unchanged; only ExecuteService does work.
		/// </summary>
		protected override object[] DecodeParameters(object[] parameters)
		{
			return parameters;
		}

		protected override object[] EncodeResult(object[] parameters)
		{
			return parameters;
		}

		protected override object[] ExecuteService(object[] parameters)
		{
			// Default result of one empty string, kept when there is no RAM configuration, no
			// card, no parameters, no XML or no target attribute.
			object[] returnValue = new object[] { "" };

			bool isEthernetCardPresent = IsEthernetOptionCardPresent();
			ethernetIpRamConfiguration = GetEthernetIPRamConfiguration();
			if (ethernetIpRamConfiguration != null)
			{
				if (isEthernetCardPresent)
				{
                    Dictionary<string, string> ethernetControlParameters = ReadParametersForControlParameters();
					if (ethernetControlParameters != null && ethernetControlParameters.Count > 0)
					{
                        string xmlControlParameters = BuildControlParametersXml(ethernetControlParameters);
						if (!string.IsNullOrEmpty(xmlControlParameters))
						{
							IAttribute controlParametersAttribute = GetControlParametersAttribute();
							if (controlParametersAttribute != null)
							{
								// The XML is stored in the model attribute before it is returned,
								// with this service passed as the source of the change.
								controlParametersAttribute.ChangeFrom(this, xmlControlParameters);
								returnValue = new object[] { xmlControlParameters };
							}
						}
					}
				}
			}
			return returnValue;
		}

		/// <summary>
		/// The field is reassigned only when the model is found; otherwise its earlier value is
		/// returned, which is null on a first call.
		/// </summary>
		private IConfiguration GetEthernetIPRamConfiguration()
		{
			IModel deviceParameterModel = GetEthernetIPDeviceParameterModel();
			if (deviceParameterModel != null)
			{
				ethernetIpRamConfiguration = deviceParameterModel.GetConfiguration("RAM");
			}
			return ethernetIpRamConfiguration;
		}

		private IModel GetEthernetIPDeviceParameterModel()
		{
			// The parameter-model brick is found by an element id built from the kernel's domain
			// id.
			ParametersManagerBrick parameterModelBrick = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(kernel.DomainId + "#DEV#Drive#DeviceModule.CD.ParameterModel");
			if (parameterModelBrick != null)
			{
				return parameterModelBrick.GetModel("DeviceParameters");
			}
			return null;
		}

		/// <summary>
		/// Reads its own local RAM configuration and does not touch the field.
		/// </summary>
		private bool IsEthernetOptionCardPresent()
		{
			bool isEthernetCardPresent = false;

			IModel deviceParameterModel = GetEthernetIPDeviceParameterModel();
			if (deviceParameterModel != null)
			{
				IConfiguration ethernetIpRamConfiguration = deviceParameterModel.GetConfiguration("RAM");
				// A missing RAM configuration, parameter or Value attribute leaves that slot null.
				string O1CTParamValue = ethernetIpRamConfiguration?.GetParameter("O1CT")?.GetAttribute(VALUE)?.AsString();
				string O2CTParamValue = ethernetIpRamConfiguration?.GetParameter("O2CT")?.GetAttribute(VALUE)?.AsString();

                // Neither slot is defined, so there is no card to detect.
                if (O1CTParamValue == null && O2CTParamValue == null)
                {
                    return false;
                }

                // O1CT is checked first, and O2CT only when O1CT is missing or unsupported; for
                // example, O1CT null and O2CT "PNT" gives true.
                if (O1CTParamValue != null && O1CTParameterSupportedValues.Contains(O1CTParamValue.ToString()))
                {
                    isEthernetCardPresent = true;
                }
                else if (O2CTParamValue != null && O1CTParameterSupportedValues.Contains(O2CTParamValue.ToString()))
                {
                    isEthernetCardPresent = true;
                }
			}

			return isEthernetCardPresent;
		}

		private Dictionary<string, string> ReadParametersForControlParameters()
		{
			Dictionary<string, string> ethernetParameters = new Dictionary<string, string>();
			List<string> ipParamCodes = null;
			List<string> gatewayParamCodes = null;
			List<string> subnetParamCodes = null;
			List<string> dhcpParamCodes = null;
			List<string> dhcpGatewayParamCodes = null;
			List<string> dhcpSubnetParamCodes = null;

			string addressModeParamCode = null;
			string dhcpEnabledValue;
			ipParamCodes = new List<string>() { "IPC1", "IPC2", "IPC3", "IPC4" };
			gatewayParamCodes = new List<string>() { "IPG1", "IPG2", "IPG3", "IPG4" };
			subnetParamCodes = new List<string>() { "IPM1", "IPM2", "IPM3", "IPM4" };
			dhcpParamCodes = new List<string>() { "IPA1", "IPA2", "IPA3", "IPA4" };

			dhcpGatewayParamCodes = new List<string>() { "IPT1", "IPT2", "IPT3", "IPT4" };
			dhcpSubnetParamCodes = new List<string>() { "IPS1", "IPS2", "IPS3", "IPS4" };
			addressModeParamCode = "IPM";
			string etheramodeParamCode = "ETHM";
			// Only the exact displayed value "DHCP" selects the DHCP set; any other value,
			// including "" from a missing parameter, selects the static set.
			string addressMode = this.ReadParmeterFromModel(addressModeParamCode);
			if (addressMode == "DHCP")
			{
				dhcpEnabledValue = "true";
			}
            else
            {
                dhcpEnabledValue = "false";
            }

			// DHCP mode reads the IPA, IPS and IPT codes; static mode reads IPC, IPM and IPG. The
			// dictionary keys are the same in both branches.
			if (dhcpEnabledValue == "true")
			{
				ethernetParameters.Add("IPAddress", this.ReadIpAddress(dhcpParamCodes));
				ethernetParameters.Add("Subnet", this.ReadIpAddress(dhcpSubnetParamCodes));
				ethernetParameters.Add("GatewayAddress", this.ReadIpAddress(dhcpGatewayParamCodes));
			}
			else
			{
				ethernetParameters.Add("IPAddress", this.ReadIpAddress(ipParamCodes));
				ethernetParameters.Add("Subnet", this.ReadIpAddress(subnetParamCodes));
				ethernetParameters.Add("GatewayAddress", this.ReadIpAddress(gatewayParamCodes));
			}
			// Each key is added once, so Add cannot throw on a duplicate key here.
			ethernetParameters.Add("DHCPEnabled", dhcpEnabledValue);
			ethernetParameters.Add("DeviceName", GetDeviceNameAttribute());
			// The raw address-mode value is stored, even when it is "".
			ethernetParameters.Add("AddressMode", addressMode);
			ethernetParameters.Add("EtherNetMode", this.ReadParmeterFromModel(etheramodeParamCode));
			return ethernetParameters;
		}

        /// <summary>
        /// Of the dictionary, only its null state is checked; the body is the Ethernet fragment
        /// followed by the user fragment.
        /// </summary>
        private string BuildControlParametersXml(Dictionary<string, string> ethernetParameters)
		{
			string controlParametersXML = "";
			if (ethernetParameters != null)
			{
                controlParametersXML = "<?xml version='1.0' encoding='UTF-8'?><CetControlParameters xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'  xsi:noNamespaceSchemaLocation='CetControlParameter.xsd'>";
				string userControlParametersAttribute = GetUserControlParameterAttribute();
                string ethernetControlParameter = GetEthernetControlParameterAttribute();
                if (!string.IsNullOrEmpty(ethernetControlParameter))
                {
                    controlParametersXML += ethernetControlParameter;
                }
				if (!string.IsNullOrEmpty(userControlParametersAttribute))
				{
					controlParametersXML += userControlParametersAttribute;
				}				
				// If both fragments are empty, the result is still the non-empty header plus this
				// closing tag, so ExecuteService still writes it.
				controlParametersXML += "</CetControlParameters>";
			}
			return controlParametersXML;
		}


		/// <summary>
		/// Looks up the system device parameter-model brick by domain id plus qualification, then
		/// the attribute by its path. Returns string.Empty when the kernel, domain id, brick or
		/// attribute is missing.
		/// </summary>
		private string GetEthernetControlParameterAttribute()
		{
			string pathEthernetControlParameterValue = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#EthernetControlParameters";
			string systemDeviceParameterModelBrickQualification = "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
			IAttribute AttributeEthernetControlParameter = null;
			string valueEthernetControlParameter = string.Empty;
			if (kernel != null && kernel.DomainId != null)
			{				
				ParametersManagerBrick systemdeviceParameterModelBrick = kernel.ElementsProvider.GetElement(kernel.DomainId + systemDeviceParameterModelBrickQualification) as ParametersManagerBrick;
				if (systemdeviceParameterModelBrick != null)
				{					
					AttributeEthernetControlParameter = systemdeviceParameterModelBrick.GetElement(pathEthernetControlParameterValue) as IAttribute;
				}
			}
			if (AttributeEthernetControlParameter != null)
			{
				valueEthernetControlParameter = AttributeEthernetControlParameter.AsString();
			}
			return valueEthernetControlParameter;
		}

        /// <summary>
        /// Uses the same lookup as the Ethernet fragment, with the UserControlParameters path.
        /// </summary>
        private string GetUserControlParameterAttribute()
        {
            string pathUserControlParameterValue = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#UserControlParameters";
            string systemDeviceParameterModelBrickQualification = "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            IAttribute AttributeUserControlParameter = null;
            string valueUserControlParameter = string.Empty;
            if (kernel != null && kernel.DomainId != null)
            {
                ParametersManagerBrick systemdeviceParameterModelBrick = kernel.ElementsProvider.GetElement(kernel.DomainId + systemDeviceParameterModelBrickQualification) as ParametersManagerBrick;
                if (systemdeviceParameterModelBrick != null)
                {
                    AttributeUserControlParameter = systemdeviceParameterModelBrick.GetElement(pathUserControlParameterValue) as IAttribute;
                }
            }
            if (AttributeUserControlParameter != null)
            {
                valueUserControlParameter = AttributeUserControlParameter.AsString();
            }
            return valueUserControlParameter;
        }

		/// <summary>
		/// Returns null when the brick or attribute is missing, which leaves ExecuteService with
		/// its default result.
		/// </summary>
		private IAttribute GetControlParametersAttribute()
		{
			string pathControlParametersValue = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#ControlParameters";
			string systemDeviceParameterModelBrickQualification = "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
			IAttribute AttributeControlParameter = null;
			if (kernel != null && kernel.DomainId != null)
			{
				ParametersManagerBrick systemdeviceParameterModelBrick = kernel.ElementsProvider.GetElement(kernel.DomainId + systemDeviceParameterModelBrickQualification) as ParametersManagerBrick;
				if (systemdeviceParameterModelBrick != null)
				{
					AttributeControlParameter = systemdeviceParameterModelBrick.GetElement(pathControlParametersValue) as IAttribute;
				}
			}
			return AttributeControlParameter;
		}

		/// <summary>
		/// Returns string.Empty when the device name cannot be resolved.
		/// </summary>
		private string GetDeviceNameAttribute()
		{
			string deviceNamePath = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";
			string systemDeviceParameterModelBrickQualification = "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
			IAttribute deviceName = null;

			if (kernel != null && kernel.DomainId != null)
			{
				ParametersManagerBrick systemdeviceParameterModelBrick = kernel.ElementsProvider.GetElement(kernel.DomainId + systemDeviceParameterModelBrickQualification) as ParametersManagerBrick;
				if (systemdeviceParameterModelBrick != null)
				{
					deviceName = systemdeviceParameterModelBrick.GetElement(deviceNamePath) as IAttribute;
				}
			}
			if (deviceName != null)
			{
				return deviceName.AsString();
			}
			return string.Empty;
		}

		private string ReadIpAddress(List<string> paramCodes)
		{
			string ipAddress = "";
			foreach (string paramCode in paramCodes)
			{
				string currentAdressPart = ReadParmeterFromModel(paramCode);
				if (string.IsNullOrEmpty(currentAdressPart))
				{
					currentAdressPart = "0.";
				}
				else
				{
					currentAdressPart = currentAdressPart + ".";
				}
				ipAddress = ipAddress + currentAdressPart;
			}

			// Removes the trailing separator added after the last octet; an empty code list gives
			// "".
			return ipAddress.TrimEnd(new char[] { '.' });
		}

		/// <summary>
		/// Returns the displayed value of the parameter's Value attribute, or "" when the field is
		/// null or the parameter or attribute is missing.
		/// </summary>
		private string ReadParmeterFromModel(string paramCode)
		{
			if (ethernetIpRamConfiguration != null)
			{
				IParameter param = ethernetIpRamConfiguration.GetParameter(paramCode);
				if (param != null)
				{
					IAttribute attribute = param.GetAttribute("Value");
					if (attribute != null)
					{
						return attribute.AsDisplayedValue();
					}
				}
			}
			return "";
		}
	}
	#endregion
}
