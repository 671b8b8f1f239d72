/*
 * Applies a control-parameter XML string to the drive's parameter models and writes the
 * per-parameter results back to the environment model as XML. ExecuteService takes the XML from
 * its first argument or, failing that, from the environment ControlParameters attribute, then
 * parses it into Ethernet values, user parameter-list values and their lock flags. Initialize must
 * succeed before any write: it resolves the RAM configuration, envPm and the device name attribute
 * into fields that the update methods share. The results are built up in the two list fields, and
 * ClearInitializers resets part of that state after each run. With no XML, only the PAN parameters
 * are recomputed from the current device name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Globalization;
using System.Security;
using System.Text;
using ArchitectureLayer.Services;
using ArchitectureLayer.Architecture.Attributes;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Mixed;
using ParametersManager.Valorizations.Attributes.Enum;
using ATV71Dtm.Common.Constants.DeviceService;
namespace ATV71Dtm.Drive.DeviceServices.Common.ControlParametersServices
{
	/// <summary>
	/// This Service Sets the Ethernet Control Parameter value in Parameter Manager Model
	/// </summary>
	[DefaultServiceAttribute(true)]
	internal class SetCurrentControlParameters : InputService
	{
		/// <summary>
		/// Passed to the base InputService constructor as the identifier of this service.
		/// </summary>
		private const string ServiceId = "SetCurrentControlParameters";		
		/// <summary>
		/// The three element ids below are appended to kernel.DomainId to find the device,
		/// environment and system parameter-manager bricks through kernel.ElementsProvider.
		/// </summary>
		private const string DeviceModuleElementId = "#DEV#Drive#DeviceModule.CD.ParameterModel";
		private const string EnvironmentModuleElementId = "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
		private const string SystemModuleElementId = "#SystemDeviceModule#SystemDeviceModule.CD.ParameterModel";
			
		#region constantStrings
		/// <summary>
		/// Name of the model that holds the RAM configuration and that the sub-device and mbAddress
		/// searches scan.
		/// </summary>
		const string DEVICE_PARAMETERS_MODEL = "DeviceParameters";
		const string GENERIC_INFORMATION = "GenericInformation";
		const string VALUE_ATTRIBUTE = "Value";
		/// <summary>
		/// The write methods change a parameter only when it carries this attribute.
		/// </summary>
		const string EDITING_ATTRIBUTE = "editing";
		#endregion		
		
		//Device Parameter Manager
		ParametersManagerBrick devicePM;
		/// <summary>
		/// Set by Initialize and nulled by ClearInitializers; most write paths do nothing while it
		/// is null, so they depend on Initialize having run in the same execution.
		/// </summary>
		IConfiguration ramConfiguration;
		/// <summary>
		/// Resolved from PATH_AXIS_NAME in Initialize or in the no-XML branch of ExecuteService,
		/// and nulled by ClearInitializers.
		/// </summary>
		IAttribute deviceNameAttribute;
		/// <summary>
		/// Resolved in Initialize; ClearInitializers leaves it set. UpdateDeviceName writes it
		/// together with the device name.
		/// </summary>
		IAttribute dtmTagAttribute;
		/// <summary>
		/// Initialize compares the values of both O1CT and O2CT against this list; a match on
		/// either one marks the Ethernet option board as present.
		/// </summary>
		List<string> O1CTParameterSupportedValues = new List<string> {"ETHIP","ETH","PNT","ETHRS","ECAT"};
		/// <summary>
		/// Environment-model path of the device name, used both for writing it and as the source of
		/// the PAN parameters.
		/// </summary>
		const string PATH_AXIS_NAME = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";

		// Contains the Drive is Ethernet Option Added or not
		bool ethernetOptionBoardPresent;

		//device Brick to access device Information
		DeviceBrick _deviceBrick;

		// Environment to access other model of the device.
		IParametersManagerPort envPm;
		private string userParameterLockedForChanges = string.Empty;
		/// <summary>
		/// Parameter that receives either the address mode or the DHCP flag, depending on which
		/// keys the Ethernet group supplies.
		/// </summary>
		private const string ipModeCode = "IPM";
		private const string ethernetModeCode = "ETHM";
		/// <summary>
		/// XML fragment for the Ethernet group. UpdateEthernetControlParameters rebuilds it
		/// completely, and UpdateInEthernetControlParameterAttribute stores it.
		/// </summary>
		private string ethernetControlParameterList = string.Empty;
		/// <summary>
		/// XML fragment for the user parameter group, built up with += across several methods.
		/// Initialize resets it so that each run starts from empty.
		/// </summary>
		private string userControlParameterList = string.Empty;

		/// <summary>
		/// The owning brick is kept because the sub-device search, the mbAddress search and several
		/// guards go through it.
		/// </summary>
		public SetCurrentControlParameters(DeviceBrick serviceOwner)
			: base(ServiceId, serviceOwner)
		{
			_deviceBrick = serviceOwner;
		}
		/// <summary>
		/// Arguments pass through unchanged; ExecuteService interprets them itself.
		/// </summary>
		protected override object[] DecodeParameters(object[] parameters)
		{
			return parameters;
		}
		protected override object[] EncodeResult(object[] parameters)
		{
			return parameters;
		}
		/// <summary>
		/// Returns null when the kernel or its DomainId is missing, when the environment brick
		/// cannot be found, or when it has no element at this path.
		/// </summary>
		private IAttribute GetControlParametersAttribute()
		{
			string attributeId = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#ControlParameters";
			
			IAttribute ControlParameterAttribute = null;
				
			if (kernel != null && kernel.DomainId != null)
			{
				ParametersManagerBrick envPM = kernel.ElementsProvider.GetElement(kernel.DomainId + EnvironmentModuleElementId) as ParametersManagerBrick;

					if (envPM != null)
					{
						ControlParameterAttribute = envPM.GetElement(attributeId) as IAttribute;
					}
					
				}
				
				return ControlParameterAttribute;
			}
		
		#region Execution

		//---------------------------------------------------------------------------------------------
		//---------------------------------------------------------------------------------------------
		/// Function Name: ExecuteService
		/// Method Type:   Protected Override Function
		/// Parameters :    parameters(can be null)in the form of object array required for the Service
		/// 		      	
		///	Return Type :	 boolean in the form of ObjectArray: 
		///			
		/// Description:      This function applies the Ethernet and user control parameters
		///				      to the parameter model.
		//---------------------------------------------------------------------------------------------
		//---------------------------------------------------------------------------------------------
		protected override object[] ExecuteService(object[] parameters)
		{
			Dictionary<string, string> ethernetParameters = null;
			Dictionary<string, string> userControlParameters = null;
			Dictionary<string, string> modelEthernetParameters = null;
			Dictionary<string, string> modelUserControlParameters = null;
			Dictionary<string, string> lockStatusForEthernetParams = null;
			Dictionary<string, string> lockStatusForUserParams = null;
			string controlParameters = null;
			IAttribute controlParameterAttribute = null;
			// A string first argument takes priority. Otherwise the XML already stored in the
			// environment attribute is applied again.
			if ((parameters != null && parameters.Length > 0) && (parameters[0] is string))
			{
				controlParameters = parameters[0].ToString();
				controlParameterAttribute = GetControlParametersAttribute();
			}
			else
			{
				//Get controlParameters attributes from parameter Model
				controlParameterAttribute = GetControlParametersAttribute();
				
				if (controlParameterAttribute != null && (!string.IsNullOrEmpty(controlParameterAttribute.AsString())))
				{
					controlParameters = controlParameterAttribute.AsString();
				}
			}
				// With no XML at all, nothing is written except the PAN parameters, which are
				// recomputed from the device name.
				if (!string.IsNullOrEmpty(controlParameters))
				{
					//Parse the XML to get the values
					ReadControlParameters(controlParameters, out ethernetParameters, out userControlParameters);
					//Read the values from the control parameters attribute in the model
					if (controlParameterAttribute != null && !string.IsNullOrEmpty(controlParameterAttribute.AsString()))
					{
						ReadControlParameters(controlParameterAttribute.AsString(), out modelEthernetParameters, out modelUserControlParameters);					
					}
					// Initialize must run before the update calls because it fills
					// ramConfiguration, envPm and the device name attribute. It fails unless an
					// Ethernet option board is detected.
					bool parametersInitialized = Initialize();
					if (parametersInitialized == true) 
					{
						// Locks come from the incoming XML only. The group-level flags are stored
						// under the keys EthernetParameters and ParameterList next to the
						// per-parameter flags.
						ReadLockedForChanges(controlParameters, out lockStatusForEthernetParams, out lockStatusForUserParams);
								// Update the device name/Ethernet parameter to the Pm	
						if (ethernetParameters != null && ethernetParameters.Count > 0)
						{
							UpdateParameterModel(ethernetParameters, lockStatusForEthernetParams);
						}
						// Update the user control parameters and its lock
						if (modelUserControlParameters != null && modelUserControlParameters.Count > 0)
						{
							// Handles parameters that were in the stored list but are missing from
							// the new list, such as A when the stored list is {A, B} and the new
							// one is {B}.
							UpdateReadOnlyStatusofUserControlParametersInModel(modelUserControlParameters, userControlParameters);
						}
						// Runs even when the new list is empty; in that case the method returns
						// without writing anything.
						UpdateUserControlParametersInModel(userControlParameters, lockStatusForUserParams);
					}
					else
					{
						//If Device Is not Accessible the Value of the control parametrs is nothing
						if (controlParameterAttribute == null)
						{
							controlParameterAttribute = GetControlParametersAttribute();
						}
						// When the model is not ready, the stored control parameters are cleared
						// to an empty string.
						controlParameterAttribute.ChangeFrom(this,string.Empty);
					}
				}
				else
				{
					Trace.WriteLine("Tester : I am in the else part") ;
					// Initialize has not run on this path, so envPm and the device name attribute
					// are resolved here directly.
					envPm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(kernel.DomainId + EnvironmentModuleElementId).parameterManagerPort;
					deviceNameAttribute = envPm.GetAttribute(PATH_AXIS_NAME) as IAttribute;
					if (deviceNameAttribute != null)
					{
						UpdatePANParameters(deviceNameAttribute.AsString());
					}
				}
			// Runs on both paths. The service reports true whatever the individual writes
			// returned.
			ClearInitializers();
			return new object[] { true };
		}
		#endregion Execution
		
		/// <summary>
		/// Skipped completely while ForcedLocal is set. It uses envPm, so it relies on Initialize
		/// having run first.
		/// </summary>
		private void UpdateReadOnlyStatusofUserControlParametersInModel(Dictionary<string, string> userControlParametersFromDTM, Dictionary<string, string> userControlParameters)
		{
			bool forcedLocalTrue = false;
			forcedLocalTrue = CheckForForcedLocalStatus(forcedLocalTrue);
			if (!forcedLocalTrue)
			{
				bool gattingOffPossibility = false;
				gattingOffPossibility = CheckForDriveState(gattingOffPossibility);
				if (ramConfiguration != null)
				{
					UpdateReadOnlyState(userControlParametersFromDTM, gattingOffPossibility,userControlParameters);
				}
			}
		}
			
			/// <summary>
			/// Function to compute the read only status
			/// </summary>
			/// <param name="userControlParametersFromDTM"></param>
			/// <param name="gattingOffState"></param>
			private void UpdateReadOnlyState(Dictionary<string, string> userControlParametersFromDTM, bool gattingOffState,Dictionary<string, string> userControlParameters)
			{
				// For each stored parameter that is not in the new list, clears its readonly flag.
				// The exception is a parameter whose MutableValue is GatingOff while a gating-off
				// state is active. Only the RAM configuration is searched here, not sub-devices.
				foreach (KeyValuePair<string, string> keyValuePair in userControlParametersFromDTM)
				{	if (userControlParameters == null || userControlParameters.Count <=0 || !(userControlParameters.ContainsKey(keyValuePair.Key)))
					{
						IParameter userParam = ramConfiguration.GetParameter(keyValuePair.Key);
						if (userParam != null)
						{
							IAttribute mutableValueAttribute = userParam.GetAttribute("MutableValue");
							if (!(mutableValueAttribute != null && ((mutableValueAttribute.AsString()).Equals("GatingOff")) && (gattingOffState == true)))
							{
								UpdateinModelReadOnlyStatus(userParam);
							}
						}
				}
			}
      }
		
		/// <summary>
		/// UPDATE THE READ ONLY ATTRIBUTE IN MODEL 
		/// </summary>
		/// <param name="userParam"></param>
		private void UpdateinModelReadOnlyStatus(IParameter userParam)
		{
			// Writes only when the flag is currently true, so parameters that are already editable
			// are left untouched.
			IAttribute readonlyAttr = userParam.GetAttribute("readonly");
			if (readonlyAttr != null && readonlyAttr.AsBoolean())
			{
				readonlyAttr.ChangeFrom(this,false);
			}
		}
		
			/// <summary>
			/// Update User Control Parameter in the Model 
			/// </summary>
			/// <param name="userControlParameters"></param>
			/// <param name="userControlParametersLockStatus"></param>
			/// <returns></returns>
			private bool UpdateUserControlParametersInModel(Dictionary<string, string> userControlParameters,Dictionary<string,string> userControlParametersLockStatus)
			{
				// The result is true unless a write fails in UpdateUserControlParameters; because
				// each write overwrites it, it reflects the last parameter written.
				bool updateStatus = true;
				bool gattingOffPossibility = false;
				bool forcedLocalTrue = false;	
				// Both dictionaries must be non-empty, and the lock dictionary must hold the group
				// key ParameterList, which ReadLockedForChanges adds when the group element is
				// present.
				if (userControlParameters != null && userControlParameters.Count > 0 &&
					userControlParametersLockStatus != null && userControlParametersLockStatus.Count > 0)
				{	userControlParameterList =  "<ParameterGroup  id='ParameterList' lockedForChanges='" + userControlParametersLockStatus["ParameterList"] +"'>";
					// An empty value on any entry switches the whole list to read mode: current
					// model values are reported and nothing is written.
					if (userControlParameters.ContainsValue(string.Empty) == false)
					{
					// Without envPm, the group is still opened and closed but contains no
					// parameters.
					if (envPm != null)
					{	forcedLocalTrue = CheckForForcedLocalStatus(forcedLocalTrue);
						if(!forcedLocalTrue)
						{
						gattingOffPossibility = CheckForDriveState(gattingOffPossibility);
						if (ramConfiguration != null)
				        {
					     updateStatus = UpdateUserControlParameters(userControlParameters, updateStatus,gattingOffPossibility,userControlParametersLockStatus);
						}
						}
						else
						{
							// One instance is reused for every entry; each field is overwritten
							// before the fragment is appended.
							UserControlParameters iParam = new UserControlParameters();

							foreach (KeyValuePair<string, string> keyValuePair in userControlParameters)
							{
									iParam.ParameterCode = keyValuePair.Key;
									iParam.ParameterValue = string.Empty;
									iParam.LastError = UserControlParameters.LastErrorCodes.ParameterIsReadOnly;
									iParam.LastErrorMessage = "Parameter is not editable due to drive states";
									if (userControlParametersLockStatus != null && userControlParametersLockStatus.ContainsKey(keyValuePair.Key))
									{
									iParam.ParameterLockStatus = userControlParametersLockStatus[keyValuePair.Key];
									}
									else
									{
									iParam.ParameterLockStatus = false;
									}
									userControlParameterList += "<Parameter id= '" + iParam.ParameterCode + "' value= '" + iParam.ParameterValue + "' lastError= '" + iParam.LastError +
								"' lastErrorMessage= '" + iParam.LastErrorMessage + "' lockedForChanges = " + "'"+ iParam.ParameterLockStatus + "'" +"/>";
								}
						}
				    }
			  }
				  else 
				  {
				// Fills the fragment with the current model values; the dictionary it returns is
				// not kept here.
				ReadParametersForUserControlParameters(userControlParameters,userControlParametersLockStatus);
			  }
				// The group is closed and stored whichever branch ran, so the attribute always
				// receives a complete element once the opening tag was written.
				userControlParameterList +=   "</ParameterGroup>";
				UpdateInUserControlParameterAttribute();

			}
			return updateStatus;
		}
		
			/// <summary>
			/// Looks each key up upper-cased in the RAM configuration and then in sub-devices. The
			/// value is formatted by attribute type: 16-bit mixed attributes via AsObject,
			/// enumerable attributes converted from hex to decimal (hex string "1A" gives "26"),
			/// and all others via AsString.
			/// </summary>
			private Dictionary<string, string> ReadParametersForUserControlParameters(Dictionary<string, string> userControlParameters,Dictionary<string,string> userControlParametersLockStatus)
			{
				Dictionary<string, string> parametersReadFromModel = new Dictionary<string, string>();
				if(_deviceBrick != null)
				{
					foreach (KeyValuePair<string, string> keyValuePair in userControlParameters)
					{
						UserControlParameters iParam = new UserControlParameters();
						// The lookup uses the upper-cased key, but the fragment reports the key
						// exactly as the caller supplied it.
						IParameter param = CheckForParameterInSubDevices(keyValuePair.Key.ToUpperInvariant());
						if (param != null)
						{
							IAttribute attribute = param.GetAttribute("Value");
							{
								iParam.ParameterCode = keyValuePair.Key;
								if ((attribute is UInt16MixedAttribute) || (attribute is Int16MixedAttribute))
								{
									parametersReadFromModel.Add(param.Id, Convert.ToString(attribute.AsObject()));
									iParam.ParameterValue = Convert.ToString(attribute.AsObject());
								}
								else if (attribute is IEnumerableAttribute)
								{
									int intValue = int.Parse(attribute.AsHexString(), System.Globalization.NumberStyles.HexNumber);
									parametersReadFromModel.Add(param.Id, intValue.ToString());
									iParam.ParameterValue = intValue.ToString();
								}
								else
								{
									parametersReadFromModel.Add(param.Id, attribute.AsString());
									iParam.ParameterValue = attribute.AsString();
								}
								iParam.LastError = "";
								iParam.LastErrorMessage = "";
								if (userControlParametersLockStatus != null && userControlParametersLockStatus.ContainsKey(keyValuePair.Key))
								{
									iParam.ParameterLockStatus = userControlParametersLockStatus[keyValuePair.Key];
								}
								else
								{
									iParam.ParameterLockStatus = false;
								}
							}
						}
						else
						{
							iParam.ParameterCode = keyValuePair.Key;
							iParam.ParameterValue = string.Empty;
							iParam.LastError = UserControlParameters.LastErrorCodes.ParameterDoesNotExists;
							iParam.LastErrorMessage = "Parameter does not exist";
							if (userControlParametersLockStatus != null && userControlParametersLockStatus.ContainsKey(keyValuePair.Key))
							{
								iParam.ParameterLockStatus = userControlParametersLockStatus[keyValuePair.Key];
							}
							else
							{
								iParam.ParameterLockStatus = false;
							}
						}
						// Unknown parameters still produce an entry, with an empty value and
						// ParameterDoesNotExists, so the caller can see which codes were rejected.
						userControlParameterList += "<Parameter id= '" + iParam.ParameterCode + "' value= '" + iParam.ParameterValue + "' lastError= '" + iParam.LastError +
							"' lastErrorMessage= '" + iParam.LastErrorMessage + "' lockedForChanges = '" + iParam.ParameterLockStatus + "'" +"/>";
						}
				 }
				return parametersReadFromModel;
		}
	
			/// <summary>
			/// Returns true when the ForcedLocal state attribute is set; otherwise it hands back
			/// the value passed in, which callers give as false.
			/// </summary>
			private bool CheckForForcedLocalStatus(bool forcedLocalTrue)
		{
			IAttribute forcedLocalAttribute = (IAttribute)envPm.GetAttribute("MDL#Environment|CFG#States|CFG#DeviceStates|PRM#ForcedLocal|ATB#value");
			if (forcedLocalAttribute != null && forcedLocalAttribute.AsBoolean())
			{
				forcedLocalTrue = true;
			}
			return forcedLocalTrue;
		}
		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, this is true when any one of MotorRunning,
		/// ForcedLocal or CurrentInjection is present and true.
		/// </summary>
		private bool CheckForDriveState(bool gattingOffPossibility)
		{
			IAttribute motorRunningAttribute = (IAttribute)envPm.GetAttribute("MDL#Environment|CFG#States|CFG#DeviceStates|PRM#MotorRunning|ATB#value");
			IAttribute forcedLocalAttribute = (IAttribute)envPm.GetAttribute("MDL#Environment|CFG#States|CFG#DeviceStates|PRM#ForcedLocal|ATB#value");
			IAttribute currentInjectionAttribute = (IAttribute)envPm.GetAttribute("MDL#Environment|CFG#States|CFG#DeviceStates|PRM#CurrentInjection|ATB#value");

			if (motorRunningAttribute != null && motorRunningAttribute.AsBoolean() ||
				((forcedLocalAttribute != null && forcedLocalAttribute.AsBoolean() ||
				(currentInjectionAttribute != null && currentInjectionAttribute.AsBoolean()))))
			{
				gattingOffPossibility = true;
			}
			return gattingOffPossibility;
		}
		/// <summary>
		/// For each entry: an unknown code is reported as ParameterDoesNotExists, and a GatingOff
		/// parameter is reported read-only while gating-off is possible. Every other entry is
		/// written. The lock lookup for a written entry uses the indexer, so each key written needs
		/// a lock entry.
		/// </summary>
		private bool UpdateUserControlParameters(Dictionary<string, string> userControlParameters, bool updateStatus, bool gattingOffPossibility,Dictionary<string,string> userControlParameterLockStatus )
		{
			foreach (KeyValuePair<string, string> keyValuePair in userControlParameters)
			{
				UserControlParameters iParam = new UserControlParameters();
				IParameter param = CheckForParameterInSubDevices(keyValuePair.Key.ToUpperInvariant());
				if (param != null)
				{
					IAttribute mutableValueAttribute = param.GetAttribute("MutableValue");
					if (mutableValueAttribute != null && (mutableValueAttribute.AsString()).Equals("GatingOff") && (gattingOffPossibility != false))
					{
						iParam.ParameterCode = keyValuePair.Key;
						iParam.ParameterValue = string.Empty;
						iParam.LastError = UserControlParameters.LastErrorCodes.ParameterIsReadOnly;
						iParam.LastErrorMessage = "Parameter is not editable due to drive states";
						if (userControlParameterLockStatus != null && userControlParameterLockStatus.ContainsKey(keyValuePair.Key))
						{
							iParam.ParameterLockStatus = userControlParameterLockStatus[keyValuePair.Key];
						}
						else
						{
							iParam.ParameterLockStatus = false;
						}
						userControlParameterList += "<Parameter id= '" + iParam.ParameterCode + "' value= '" + iParam.ParameterValue + "' lastError= '" + iParam.LastError +
							"' lastErrorMessage= '" + iParam.LastErrorMessage + "' lockedForChanges = " + "'"+ iParam.ParameterLockStatus + "'" +"/>";
					}
					else
					{
						// The returned status overwrites updateStatus, so only the last write
						// decides the value this method returns.
						updateStatus = UpdateEnumeratorParamValueToModel(param, keyValuePair.Value,userControlParameterLockStatus[keyValuePair.Key]);
					}
				}
				else
				{
					iParam.ParameterCode = keyValuePair.Key;
					iParam.ParameterValue = string.Empty;
					iParam.LastError = UserControlParameters.LastErrorCodes.ParameterDoesNotExists;
					iParam.LastErrorMessage = "Parameter does not exist";
					if(userControlParameterLockStatus != null && userControlParameterLockStatus.ContainsKey(keyValuePair.Key))
					{
					iParam.ParameterLockStatus = userControlParameterLockStatus[keyValuePair.Key];
					}
					else
					{
						iParam.ParameterLockStatus = false;
					}
				userControlParameterList += "<Parameter id= '" + iParam.ParameterCode + "' value= '" + iParam.ParameterValue + "' lastError= '" + iParam.LastError +
							"' lastErrorMessage= '" + iParam.LastErrorMessage + "' lockedForChanges = " + "'"+ iParam.ParameterLockStatus + "'" +"/>";
				}
			}
			return updateStatus;
		}



		/// <summary>
		/// Stores the accumulated user fragment. If the attribute is missing, nothing is stored and
		/// no error is raised.
		/// </summary>
		private void UpdateInUserControlParameterAttribute()
		{
			IAttribute userControlParameterAttribute = (IAttribute)envPm.GetAttribute("MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#UserControlParameters");
			if (userControlParameterAttribute != null)
			{
				userControlParameterAttribute.ChangeFrom(this, userControlParameterList);
			}
		}
		
		/// <summary>
		/// Stores the Ethernet fragment built by UpdateEthernetControlParameters; does nothing when
		/// the attribute is absent.
		/// </summary>
		private void UpdateInEthernetControlParameterAttribute()
		{
			
			IAttribute EthernetControlParameterAttribute = (IAttribute)envPm.GetAttribute("MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#EthernetControlParameters");
			if (EthernetControlParameterAttribute != null)
			{
				EthernetControlParameterAttribute.ChangeFrom(this, ethernetControlParameterList);
			}
		}
		
		/// <summary>
		/// Read the Ethernet and User Control Parameter values from the XML
		/// </summary>
		/// <param name="controlParameters"></param>
		/// <param name="ethernetParameters"></param>
		/// <param name="userControlParameters"></param>
		private void ReadControlParameters(string controlParameters, out Dictionary<string, string> ethernetParameters, out Dictionary<string, string> userControlParameters)
		{
			XmlDocument doc = new XmlDocument();
			// A null resolver stops the document from fetching external DTDs or entities while it
			// loads.
			doc.XmlResolver = null;
			doc.LoadXml(controlParameters);
			ethernetParameters = new Dictionary<string, string>();
			userControlParameters = new Dictionary<string, string>();
			if (doc.DocumentElement.ChildNodes.Count > 0)
			{
				foreach (XmlNode node in doc.DocumentElement.ChildNodes)
				{
					// Read without a null check, so every child of the root must carry an id
					// attribute.
					string grpName = node.Attributes["id"].Value;
					XmlNodeList childNodes = node.ChildNodes;
					if (childNodes.Count > 0)
					{
						for (int i = 0; i < childNodes.Count; i++)
						{
							string id = null;
							string value = null;

							XmlNode subNode = childNodes[i];
							// An element without a value attribute is stored with a null value.
							foreach (XmlAttribute attr in subNode.Attributes)
							{
								if (attr.Name == "id")
								{
									id = attr.Value;
								}
								else if (attr.Name == "value")
								{
									value = attr.Value;
								}
							}
							if (grpName.Equals("EthernetParameters"))
							{
								if (!ethernetParameters.ContainsKey(id))
								{
									ethernetParameters.Add(id, value);
								}
							}
							else if (grpName.Equals("ParameterList"))
							{
								if (!userControlParameters.ContainsKey(id))
								{
									userControlParameters.Add(id, value);
								}
				
							}
						}
					}
				}
			}
		}
	  /// <summary>
	/// Read the Lock status fro control parameters
	/// </summary>
    /// <param name="controlParameters"></param>
    /// <param name="lockStatusForEthernetParameters"></param>
    /// <param name="lockStatusForUserParameters"></param>
		private void ReadLockedForChanges(string controlParameters, out Dictionary<string, string> lockStatusForEthernetParameters, out Dictionary<string, string> lockStatusForUserParameters)
		{
			lockStatusForEthernetParameters = new Dictionary<string,string>();
			lockStatusForUserParameters = new Dictionary<string,string>();
			
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(controlParameters);

			if (doc.DocumentElement.ChildNodes.Count > 0)
			{
				foreach (XmlNode node in doc.DocumentElement.ChildNodes)
				{
					string grpName = node.Attributes["id"].Value;
					//	Storing lock status for Group of parameter
					if ((grpName == "EthernetParameters") && (!lockStatusForEthernetParameters.ContainsKey("EthernetParameters")))
						{
					// Group flags are added before the children are read, so a child whose id
					// equals the group name keeps the group's flag.
					lockStatusForEthernetParameters.Add("EthernetParameters",node.Attributes["lockedForChanges"].Value);
				     }
					if ((grpName == "ParameterList") && (!lockStatusForUserParameters.ContainsKey("ParameterList")))
						{
					lockStatusForUserParameters.Add("ParameterList",node.Attributes["lockedForChanges"].Value);
				     }
					
					XmlNodeList childNodes = node.ChildNodes;
					if (childNodes.Count > 0)
					{
						for (int i = 0; i < childNodes.Count; i++)
						{
							string id = null;
							string lockStatus = null;

							XmlNode subNode = childNodes[i];
							foreach (XmlAttribute attr in subNode.Attributes)
							{
								if (attr.Name == "id")
								{
									id = attr.Value;
								}
								else if (attr.Name == "lockedForChanges")
								{
									// A parameter without lockedForChanges is stored with a null
									// lock.
									lockStatus = attr.Value;
								}
							}
							if (grpName.Equals("EthernetParameters"))
							{
								// Reading Lock status of individual parameter; as for the values,
								// the first of a repeated id is kept.
								if (!lockStatusForEthernetParameters.ContainsKey(id))
								{
									lockStatusForEthernetParameters.Add(id, lockStatus);
								}
							}
							else if (grpName.Equals("ParameterList"))
							{
								if (!lockStatusForUserParameters.ContainsKey(id))
								{
									lockStatusForUserParameters.Add(id, lockStatus);
								}
				
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when the RAM configuration and the device name attribute exist and
		/// O1CT or O2CT holds a value from the supported list. For example, O1CT "X" with O2CT
		/// "ECAT" passes, while both parameters missing fails.
		/// </summary>
		private bool Initialize()
		{
			bool VariablesInitialized = false;
			// Both the fragment and the board flag are reset first, so a failed run leaves neither
			// from an earlier execution.
			userControlParameterList = string.Empty;
			ethernetOptionBoardPresent = false;
			// This local shadows the field and is copied into it only when it is found.
			ParametersManagerBrick devicePM = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(kernel.DomainId + DeviceModuleElementId);

			// envPm is set before any early return, so later helpers can use it even when
			// Initialize fails.
			envPm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(kernel.DomainId + EnvironmentModuleElementId).parameterManagerPort;

			IParametersManagerPort systemDevicePm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(kernel.DomainId + SystemModuleElementId).parameterManagerPort;
			if (devicePM != null)
			{
				this.devicePM = devicePM;
				ramConfiguration = devicePM.GetModel(DEVICE_PARAMETERS_MODEL).GetConfiguration("RAM");
				// Without a RAM configuration, none of the later checks matter, so the method
				// returns immediately.
				VariablesInitialized = (ramConfiguration != null) ? true : false;
			}
			if(VariablesInitialized == false)
				return false;


			deviceNameAttribute = envPm.GetAttribute(PATH_AXIS_NAME) as IAttribute;
			dtmTagAttribute = envPm.GetAttribute("MDL#Environment|CFG#ProjectInformation|ATB#DtmTag") as IAttribute;

			if (deviceNameAttribute == null)
				return false;
		
			if (ramConfiguration != null)
			{	
				// A missing O1CT or O2CT parameter or Value attribute leaves that slot null.
				string valueForO1ct = ramConfiguration.GetParameter("O1CT")?.GetAttribute(VALUE_ATTRIBUTE)?.AsString();
				string valueForO2ct = ramConfiguration.GetParameter("O2CT")?.GetAttribute(VALUE_ATTRIBUTE)?.AsString();
				if (valueForO1ct == null && valueForO2ct == null)
					return false;

				// O1CT is tested first; O2CT matters only when O1CT is missing or holds an
				// unsupported value.
				if (valueForO1ct != null && O1CTParameterSupportedValues.Contains(valueForO1ct.ToString()))
				{
						ethernetOptionBoardPresent = true;
				}
				else if (valueForO2ct != null && O1CTParameterSupportedValues.Contains(valueForO2ct.ToString()))
				{
						ethernetOptionBoardPresent = true;
				}
			}
			
			VariablesInitialized =  ethernetOptionBoardPresent;
			return VariablesInitialized;
		}

		/// <summary>
		/// Only these three are cleared; envPm, dtmTagAttribute and the two fragments keep their
		/// values until the next Initialize or rebuild.
		/// </summary>
		private void ClearInitializers()
		{
			ramConfiguration = null;
			devicePM = null;
			deviceNameAttribute =null;
		}

		/// <summary>
		/// Update the Ethernet control parameters to the Paramter Maanager model 
		/// </summary>
		/// <param name="ethernetParameters"></param>
		/// <param name="LockStatusForEthernetParams"></param>
		/// <returns></returns>
		private bool UpdateParameterModel(Dictionary<string, string> ethernetParameters, Dictionary<string, string> LockStatusForEthernetParams)
		{
			if (ethernetParameters != null && ethernetParameters.Count > 0)
			{
				string ipAddress = ethernetParameters["IPAddress"];
				string gatewayAddress = ethernetParameters["GatewayAddress"];
				string subnetMask = ethernetParameters["Subnet"];
				string isDhcpEnabled = ethernetParameters["DHCPEnabled"];
				string deviceName = ethernetParameters["DeviceName"];
				string addressMode = string.Empty;
				string ethernetMode = string.Empty;
				if (ethernetParameters.ContainsKey("AddressMode"))
				{
					addressMode = ethernetParameters["AddressMode"];
					ethernetMode = ethernetParameters["EtherNetMode"];
				}
				// The fragment is built here, but it is stored only at the end, after the model
				// writes.
				UpdateEthernetControlParameters(ethernetParameters, LockStatusForEthernetParams);
				
				List<string> ipCodes = null;
				List<string> ipGatewayCode = null;
				List<string> ipModeCodes = null;
				// ExecuteService calls this only after Initialize succeeded, which already
				// guarantees both conditions.
				if (!ethernetOptionBoardPresent || ramConfiguration == null)
					return false;
					ipCodes = new List<string> { "IPC1", "IPC2", "IPC3", "IPC4" };
					ipGatewayCode = new List<string> { "IPG1", "IPG2", "IPG3", "IPG4" };
					ipModeCodes = new List<string> { "IPM1", "IPM2", "IPM3", "IPM4" };
					ethernetOptionBoardPresent = true;
			 
				// Each dotted string is spread over four parameters in order. The subnet goes to
				// the IPM1 to IPM4 codes.
				WriteIpAddressParameters(ipCodes, ipAddress, LockStatusForEthernetParams["IPAddress"]);
				WriteIpAddressParameters(ipGatewayCode, gatewayAddress, LockStatusForEthernetParams["GatewayAddress"]);
				WriteIpAddressParameters(ipModeCodes, subnetMask, LockStatusForEthernetParams["Subnet"]);
				// Also recomputes the PAN parameters from the name once it has been written.
				UpdateDeviceName(deviceName);
				
				// An explicit AddressMode takes precedence; otherwise the DHCPEnabled flag alone
				// decides the value of IPM.
				if(ethernetParameters.ContainsKey("AddressMode"))
				{
					UpdateEthernetModeParamValueToModel(ethernetModeCode, ethernetMode, LockStatusForEthernetParams["EtherNetMode"]);
					UpdateIPModeParamValueToModel(ipModeCode, addressMode, LockStatusForEthernetParams["AddressMode"]);
				}
				else
				{
					UpdateDhcpEnabled(ipModeCode, isDhcpEnabled);
				}
				UpdateInEthernetControlParameterAttribute();
			}
			return true;
		}

		/// <summary>
		/// "true" in any letter case writes 2 and any other non-empty text writes 0. An empty or
		/// null flag writes nothing and returns false.
		/// </summary>
		private bool UpdateDhcpEnabled(string paramId, string dhcpEnabled)
		{
			bool dhcpSpecificUpdatesSuccessful = false;

			if (!string.IsNullOrEmpty(dhcpEnabled))
			{
				if (dhcpEnabled.ToLowerInvariant().Equals("true"))
				{
					dhcpSpecificUpdatesSuccessful = UpdateEnumeratorParamValueToModel(paramId, (short)2);
				}
				else
				{
					dhcpSpecificUpdatesSuccessful = UpdateEnumeratorParamValueToModel(paramId,(short)0);
				}
			}
			return dhcpSpecificUpdatesSuccessful;
		}

		/// <summary>
		/// Update the IP Paramter of enumeration type to the Paramter Manager Model
		/// </summary>
		/// <param name="enumerableParameterId"></param>
		/// <param name="paramValueToUpdate"></param>
		/// <returns></returns>
		protected bool UpdateEnumeratorParamValueToModel(string enumerableParameterId, short paramValueToUpdate)
		{
			bool receivedWriteOperationStatus = false;


			
			if (ramConfiguration != null)
			{
				IParameter parameter = ramConfiguration.GetParameter(enumerableParameterId);

				if (parameter != null)
				{
					IExtendedAttribute valueAttribute = parameter.GetAttribute(VALUE_ATTRIBUTE);
					if (valueAttribute != null)
					{
						IAttribute editingAttribute = parameter.GetAttribute(EDITING_ATTRIBUTE);
						if (editingAttribute != null)
						{
							receivedWriteOperationStatus = parameter.GetAttribute(VALUE_ATTRIBUTE).ChangeFrom(this, paramValueToUpdate);
							IAttribute readOnlyAttribute = valueAttribute.GetProperty("readonly");
							if (readOnlyAttribute != null)
							{
								readOnlyAttribute.ChangeFrom(this, true);
							}
						}
					}
				}
			}
			return receivedWriteOperationStatus;
		}
		
		private void UpdateEthernetControlParameters(Dictionary<string, string> ethernetParameters, Dictionary<string, string> LockStatusForEthernetParams)
		{
			// Mirrors the incoming group as XML so the applied values and locks can be written
			// back to the environment model. Values are escaped for XML.
			ethernetControlParameterList =  "<ParameterGroup  id='EthernetParameters'";
            // Lock flags are inserted as given, while values go through SecurityElement.Escape, so
            // a value such as a<b is written as a&lt;b.
            ethernetControlParameterList = ethernetControlParameterList+ " lockedForChanges='"+ LockStatusForEthernetParams["EthernetParameters"]  +"'>"; 
			ethernetControlParameterList =  ethernetControlParameterList+" <Parameter id='IPAddress' lockedForChanges='"+ LockStatusForEthernetParams["IPAddress"] + "' value='" + SecurityElement.Escape(ethernetParameters["IPAddress"]) + "'/>";
			ethernetControlParameterList =  ethernetControlParameterList+" <Parameter id='GatewayAddress' lockedForChanges='" + LockStatusForEthernetParams["GatewayAddress"] + "' value='" + SecurityElement.Escape(ethernetParameters["GatewayAddress"]) + "'/>";
			ethernetControlParameterList =  ethernetControlParameterList+" <Parameter id='Subnet' lockedForChanges='" + LockStatusForEthernetParams["Subnet"] + "' value='" + SecurityElement.Escape(ethernetParameters["Subnet"]) + "'/>";
			ethernetControlParameterList =  ethernetControlParameterList+" <Parameter id='DHCPEnabled' lockedForChanges='" + LockStatusForEthernetParams["DHCPEnabled"] + "' value='" + SecurityElement.Escape(ethernetParameters["DHCPEnabled"]) + "'/>";
			ethernetControlParameterList =  ethernetControlParameterList+" <Parameter id='DeviceName' lockedForChanges='" + LockStatusForEthernetParams["DeviceName"] + "' value='" + SecurityElement.Escape(ethernetParameters["DeviceName"]) + "'/>";
			if (ethernetParameters.ContainsKey("AddressMode"))
			{	ethernetControlParameterList =  ethernetControlParameterList+" <Parameter id='AddressMode' lockedForChanges='" + LockStatusForEthernetParams["AddressMode"] + "' value='" + SecurityElement.Escape(ethernetParameters["AddressMode"]) + "'/>";
				ethernetControlParameterList =  ethernetControlParameterList+" <Parameter id='EtherNetMode' lockedForChanges='" + LockStatusForEthernetParams["EtherNetMode"] + "' value='" + SecurityElement.Escape(ethernetParameters["EtherNetMode"]) + "'/>";
			}
			ethernetControlParameterList =  ethernetControlParameterList + "</ParameterGroup>";
		}
		
		/// <summary>
		/// "ethernetip" in any letter case writes hex 1 and any other text writes hex 0. The
		/// parameter's readonly attribute then receives the lock text in lower case, so "True"
		/// becomes "true".
		/// </summary>
		protected void UpdateEthernetModeParamValueToModel(string parameterId, string paramValueToUpdate ,string lockStatus)
		{
			if(ramConfiguration != null)
			{
				IParameter defaultParam = ramConfiguration.GetParameter(parameterId);
				if (defaultParam != null)
				{
					IAttribute valueAttribute = defaultParam.GetAttribute(VALUE_ATTRIBUTE);
					if (valueAttribute != null)
					{
						IAttribute editingAttribute = defaultParam.GetAttribute(EDITING_ATTRIBUTE);
						if (editingAttribute != null)
						{
							// paramValueToUpdate must not be null here; it comes from the
							// EtherNetMode entry.
							if (paramValueToUpdate.ToLowerInvariant().Equals("ethernetip"))
							{	
								defaultParam.GetAttribute(VALUE_ATTRIBUTE).ChangeFromHexString(this, "1");
							}
							else
							{
								defaultParam.GetAttribute(VALUE_ATTRIBUTE).ChangeFromHexString(this, "0");
							}
							IAttribute readOnlyAttribute = defaultParam.GetAttribute("readonly");
							if (readOnlyAttribute != null)
							{
								readOnlyAttribute.ChangeFromString(this,lockStatus.ToLowerInvariant());
							}
						}
						}
					}
			}
		}
			
	/// <summary>
	/// "fixed" in any letter case writes hex 0. Any other text is passed unchanged to
	/// ChangeFromString, so the attribute itself decides whether it accepts it.
	/// </summary>
	protected void UpdateIPModeParamValueToModel(string parameterId, string paramValueToUpdate, string lockStatus)
		{
			if(ramConfiguration != null)
			{
				IParameter defaultParam = ramConfiguration.GetParameter(parameterId);
				if (defaultParam != null)
				{
					IAttribute valueAttribute = defaultParam.GetAttribute(VALUE_ATTRIBUTE);
					if (valueAttribute != null)
					{
						IAttribute editingAttribute = defaultParam.GetAttribute(EDITING_ATTRIBUTE);
						if (editingAttribute != null)
						{
							if (paramValueToUpdate.ToLowerInvariant().Equals("fixed"))
							{	
								defaultParam.GetAttribute(VALUE_ATTRIBUTE).ChangeFromHexString(this, "0");
							}
							else
							{
								defaultParam.GetAttribute(VALUE_ATTRIBUTE).ChangeFromString(this, paramValueToUpdate);
							}
							IAttribute readOnlyAttribute = defaultParam.GetAttribute("readonly");
							if (readOnlyAttribute != null)
							{
								readOnlyAttribute.ChangeFromString(this, lockStatus.ToLowerInvariant());
							}
						}
						}
					}
			}
		}
		/// <summary>
		/// Update the IP Paramter to the Paramter Manager Model
		/// </summary>
		/// <param name="codes"></param>
		/// <param name="ipAddress"></param>
		private void WriteIpAddressParameters(List<string> codes, string ipAddress,string lockForChanges)
		{
			string[] ipParts = ipAddress.Split('.');
			int i = 0;
			// An address with fewer parts than codes, such as an empty one under DHCP, is not
			// written.
			if (ramConfiguration == null || ipParts.Length < codes.Count)
				return;
			foreach (string code in codes)
			{
				IParameter parameter = ramConfiguration.GetParameter(code);
				
				if (parameter != null)
				{
					IExtendedAttribute valueAttribute = parameter.GetAttribute(VALUE_ATTRIBUTE);
					if (valueAttribute != null)
					{
						IAttribute editingAttribute = parameter.GetAttribute(EDITING_ATTRIBUTE);
						if (editingAttribute != null)
						{
							// The part index advances only when a write actually happens.
							parameter.GetAttribute(VALUE_ATTRIBUTE).ChangeFrom(this, ipParts[i++]);
							IAttribute readOnlyAttribute = valueAttribute.GetProperty("readonly");
							if (readOnlyAttribute != null)
							{
								// Unlike the mode writers, this sets the readonly property of the
								// Value attribute rather than an attribute of the parameter.
								readOnlyAttribute.ChangeFromString(this, lockForChanges.ToLowerInvariant());
							}
					}
			      }
		       }
	       }
		
        }

		/// <summary>
		/// Both attributes must exist, or neither is changed. The PAN values are derived from the
		/// value read back after the write.
		/// </summary>
		private void UpdateDeviceName(string devName)
		{
			if (deviceNameAttribute != null && dtmTagAttribute != null)
			{
				deviceNameAttribute.ChangeFromString(this, devName);
				dtmTagAttribute.ChangeFromString(this, devName);
				UpdatePANParameters(deviceNameAttribute.AsString());
			}
		}
		
		/// <summary>
		/// The ASCII bytes of the name fill a zero-padded 16-byte buffer, and each byte pair
		/// becomes one PAN value with the first byte high on a little-endian machine. For example,
		/// "AB" gives 0x4142 = 16706 for index 0, "ABC" gives 0x4300 = 17152 for index 1, and the
		/// remaining values are 0.
		/// </summary>
		private void UpdatePANParameters(string devName)
		{
			int PANParameterCount = 8;
			byte[] PANArray = new byte[PANParameterCount * 2];
			// Characters outside ASCII become '?'. A name longer than 16 bytes makes CopyTo throw
			// because it does not fit the buffer.
			byte[] devNameBytes = Encoding.ASCII.GetBytes(devName);
			devNameBytes.CopyTo(PANArray, 0);
			int i = 0;
			for (int panParamIndex = 0; panParamIndex < PANParameterCount; panParamIndex++)
			{
				byte[] panParam = new byte[2];
				// The loop fills index 1 before index 0, which swaps each byte pair before the
				// conversion.
				for (int paramIndex = 1; paramIndex >= 0; paramIndex--)
				{
					panParam[paramIndex] = PANArray[i];
					i++;
				}
				UInt16 panID = BitConverter.ToUInt16(panParam, 0);
				Trace.WriteLine("PANID " + panID);
				Trace.WriteLine("PARAMIndex " + panParamIndex);
				ChangePANValue(panID, panParamIndex);
			}
		}

		/// <summary>
		/// Resolves the device brick on every call, independent of Initialize, so it also works in
		/// the no-XML branch. Index 3 targets MDL#DeviceParameters|CFG#RAM|PRM#PAN3|ATB#Value, and
		/// the value is written as a decimal string.
		/// </summary>
		protected void ChangePANValue(UInt16 panId, int paramIndex)
		{
			string parameterAndAttributeId = "PRM#PAN";
			string valueAttributeId = "|ATB#Value";

			string domainId = string.Empty;
			if (kernel != null)
			{
				domainId = new StringBuilder(kernel.DomainId).Append(DeviceModuleElementId).ToString();
			}

			ParametersManagerBrick devicePm = null;

			devicePm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(domainId);
			IAttribute attribute = devicePm.GetElement("MDL#DeviceParameters|CFG#RAM|" + parameterAndAttributeId + paramIndex + valueAttributeId) as IAttribute;
			if (attribute != null)
			{
				attribute.ChangeFromString(this, panId.ToString());
			}
		}
				/// <summary>
		/// Update the IP Paramter of enumeration type to the Paramter Manager Model
		/// </summary>
		/// <param name="parameter"></param>
		/// <param name="paramValueToUpdate"></param>
		/// <returns></returns>
		protected bool UpdateEnumeratorParamValueToModel(IParameter parameter, string paramValueToUpdate,string lockStatus)
		{
			UserControlParameters iParam = new UserControlParameters();
			
			bool receivedWriteOperationStatus = false;

			if (_deviceBrick != null)
			{
				IAttribute valueAttribute = parameter.GetAttribute(VALUE_ATTRIBUTE);
				if (valueAttribute != null)
				{
					IAttribute editingAttribute = parameter.GetAttribute(EDITING_ATTRIBUTE);
					if (editingAttribute != null)
					{
						if ((valueAttribute is UInt16MixedAttribute) || (valueAttribute is Int16MixedAttribute))
						{
							receivedWriteOperationStatus = parameter.GetAttribute(VALUE_ATTRIBUTE).ChangeFromString(this, paramValueToUpdate);
						}
						else if (valueAttribute is IEnumerableAttribute)
						{
							receivedWriteOperationStatus = parameter.GetAttribute(VALUE_ATTRIBUTE).ChangeFromHexString(this, paramValueToUpdate);
							if(!receivedWriteOperationStatus)
							{
								// If the hex write fails, the text is matched against mbAddress
								// attributes, and the Id of the matching parameter is written
								// instead.
								IParameter parameterObj = (IParameter)GetParmaterFromMbAddress(paramValueToUpdate);
								if(parameterObj != null)
								{
									receivedWriteOperationStatus = parameter.GetAttribute(VALUE_ATTRIBUTE).ChangeFromString(this, parameterObj.Id);
							    }
								
							}
								
						}
						else
						{
							receivedWriteOperationStatus = parameter.GetAttribute(VALUE_ATTRIBUTE).ChangeFromString(this, paramValueToUpdate);
						}
						IAttribute readOnlyAttribute = parameter.GetAttribute("readonly");
						Trace.WriteLine("readonlyattribute " + parameter.Id + readOnlyAttribute + lockStatus);
						if (readOnlyAttribute != null)
						{
							// An empty lock is treated as "false" so that readonly always receives
							// a boolean text.
							if(lockStatus == string.Empty)
							{
								lockStatus = "false";
							}
							readOnlyAttribute.ChangeFromString(this, lockStatus.ToLowerInvariant());
						}
							// Here the fragment uses the parameter's Id, not the key text from the
							// incoming list.
							iParam.ParameterCode = parameter.Id;
						if (receivedWriteOperationStatus == false)
						{	
							iParam.ParameterValue = string.Empty;
							iParam.LastError = UserControlParameters.LastErrorCodes.ParameterValueisOutOfRange;
							iParam.LastErrorMessage = "Parameter value is out of range";
							iParam.ParameterLockStatus = lockStatus.ToLowerInvariant();
							
						}
						else
						{
							iParam.ParameterValue = paramValueToUpdate;
							iParam.LastError = "";
							iParam.LastErrorMessage = "";
							iParam.ParameterLockStatus = lockStatus.ToLowerInvariant();
							
						}
					userControlParameterList += "<Parameter id= '" + iParam.ParameterCode + "' value= '" + iParam.ParameterValue + "' lastError= '" + iParam.LastError +
							"' lastErrorMessage= '" + iParam.LastErrorMessage + "' lockedForChanges = '" + iParam.ParameterLockStatus + "'" +"/>";
					}
				}
				
			}
			return receivedWriteOperationStatus;
		}

		/// <summary>
		///  Getting the parameter Object using MbAddress Value
		/// </summary>
		/// <param name="paramValueToUpdate"></param>
		/// <returns></returns>
		private object GetParmaterFromMbAddress(string paramValueToUpdate)
		{
			if (_deviceBrick != null)
			{
				foreach (IConfiguration config in _deviceBrick.ParametersManager.GetModel(DEVICE_PARAMETERS_MODEL).GetConfigurations())
				{
					foreach (IParameter param in config.GetParameters())
					{
						IAttribute mbParam = param.GetAttribute("mbAddress");
						if (mbParam != null && mbParam.AsString().Equals(paramValueToUpdate))
						{
							return mbParam.Parent;
					   }
				   }
			    }
		     }
			return null;
		}
		
		/// <summary>
		/// Check in the Device and its SubDevices for the User Control Parameter
		/// </summary>
		/// <param name="paramId"></param>
		/// <returns></returns>
		private IParameter CheckForParameterInSubDevices(string paramId)
		{
			if(_deviceBrick != null)
			{
				
				IParameter subDevParam = null;
				if (ramConfiguration != null)
				{
					subDevParam = ramConfiguration.GetParameter(paramId);
				}
				if (subDevParam != null)
				{
					return subDevParam;
				}
				foreach (DeviceBrick subDevice in _deviceBrick.SubDevices.Values)
				{
					foreach (IConfiguration config in subDevice.ParametersManager.GetModel(DEVICE_PARAMETERS_MODEL).GetConfigurations())
						{
							subDevParam = config.GetParameter(paramId);
							if (subDevParam != null)
							{
								return subDevParam;
						}
					}
			    }
		    }
			return null;
		}
	}
}
