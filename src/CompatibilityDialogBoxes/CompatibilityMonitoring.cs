/*
 * Checks firmware compatibility between the local parameter model and a connected drive, and
 * disconnects from the drive when the two disagree. LaunchCompatibilityCheck compares the VGP and
 * VFD values in the local RAM configuration with the values uploaded from the drive at fixed
 * addresses, and records the result in inconsistentMode. ShowQuestionBox then shows a dialog and
 * calls CompatDisconnect when a mode was recorded. CompatDisconnect stops a running drive, may
 * reset the ADC and FLU parameters to their factory values, waits on timer-driven StatusChecker
 * polls, and then commands the disconnect. LaunchCompatibilityCheck must run first, because it is
 * the only place rootDevice is assigned, and the command-state helpers and CompatDisconnect
 * dereference that field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using log4net;
using Linker;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.src.CompatibilityDialogBoxes
{
   /// <summary>
   /// The notification callbacks of both interfaces are empty. The instance is passed as the
   /// launcher or owner when the Disconnect service and function are started, and it keeps state
   /// between calls: the recorded mode, rootDevice and lazily cached attributes.
   /// </summary>
   internal class CompatibilityMonitoring : ILinkerOwner , IAsynchronousServiceLauncher
   {
      /// <summary>
      /// These two paths point at Value attributes in the local RAM configuration, and
      /// LaunchCompatibilityCheck reads them through compatibilityCheckParams.
      /// </summary>
      private const string VFD_PARAM_VALUE_ATT_PATH = @"MDL#DeviceParameters|CFG#RAM|PRM#VFD|ATB#Value";
      private const string VGP_PARAM_VALUE_ATT_PATH = @"MDL#DeviceParameters|CFG#RAM|PRM#VGP|ATB#Value";

      /// <summary>
      /// This stays empty until LaunchCompatibilityCheck or the InconsistentMode setter assigns it.
      /// ShowQuestionBox acts only when it holds one of the two inconsistency constants.
      /// </summary>
      private string inconsistentMode = "";

      private UInt16 VGP_ADDRESS = 3050;
      private UInt16 VFD_ADDRESS = 3051;

      /// <summary>
      /// Each entry pairs a drive address with a local attribute path. The entries are class
      /// instances, so LaunchCompatibilityCheck writes the local and remote values into them in
      /// place, and those values persist into later calls. The comparison looks up the keys "VGP"
      /// and "VFD" by name.
      /// </summary>
      private Dictionary<string, sAddressPath> compatibilityCheckParams = new Dictionary<string, sAddressPath>()
      {
         { "VGP", new sAddressPath() { address = 3050, path = VGP_PARAM_VALUE_ATT_PATH } },
         { "VFD", new sAddressPath() { address = 3051, path = VFD_PARAM_VALUE_ATT_PATH } }
      };

      private const string _DRIVE_INCONSISTENT = "DRIVE_INCONSISTENT";
      private const string _DEVICE_INCONSISTENT = "DEVICE_INCONSISTENT";

      /// <summary>
      /// These command-state attributes belong to the extra-data parameter manager of rootDevice,
      /// and only GetCommandState and SetCommandState read or write them.
      /// </summary>
      private const string ATTRIBUTE_COMMAND_FORCED_LOCAL = "MDL#Environment|CFG#ATVCommandState|PRM#State_LocalForcingActive|ATB#command.state";
      private const string ATTRIBUTE_COMMAND_IS_CONNECTED = "MDL#Environment|CFG#ATVCommandState|PRM#State_IsConnected|ATB#command.state";
      private const string ATTRIBUTE_COMMAND_RUN_STATE = "MDL#Environment|CFG#ATVCommandState|PRM#State_Running|ATB#command.state";
      private const string ATTRIBUTE_MOTOR_RUN_STATE = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#MotorRunning|ATB#value";
      private const string ATTRIBUTE_COMMAND_STOP_STATE = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Stop|ATB#command.state";
      private const string ATTRIBUTE_COMMAND_DISCONNECT = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Disconnect|ATB#command.state";
      private const string ATTRIBUTE_COMMAND_RUNCOMAND_ENABALED = "MDL#Environment|CFG#ATVCommandState|PRM#State_RunCommandEnabled|ATB#command.state";
      private const string ATTRIBUTE_COMMAND_STATE_RUNALLOWED = "MDL#Environment|CFG#ATVCommandState|PRM#State_RunAllowed|ATB#command.state";

      /// <summary>
      /// CompatDisconnect reads this attribute through GetCommandState.
      /// SetIsCommandDisconnectDueToFirmwareInconsistencyAttribute writes it, after fetching it
      /// with GetElement.
      /// </summary>
      private const string ATTRIBUTE_COMMAND_INACTIVE_FIRMWARE_INCOMPATIBLE = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#InactiveCommandInFirmwareInCompatibleMode|ATB#value";

      public const string _ADCParamPath = "MDL#DeviceParameters|CFG#RAM|PRM#ADC";
      /// <summary>
      /// The {0} placeholder takes a parameter name. For example "FLU" gives
      /// "MDL#DeviceParameters|CFG#RAM|PRM#FLU".
      /// </summary>
      public const string _RAMParamPath = "MDL#DeviceParameters|CFG#RAM|PRM#{0}";
      public const string _HMISParamPath = "MDL#DeviceParameters|CFG#RAM|PRM#HMIS";
      public const string _CMIParamPath = "MDL#DeviceParameters|CFG#RAM|PRM#CMI";
      private const string ADC_PARAM_NAME = "ADC";
      private const string FLU_PARAM_NAME = "FLU";
      public const string _ADCAttributePath = "MDL#DeviceParameters|CFG#RAM|PRM#ADC|ATB#Value";

      private const string MODEL_PATH = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel";
      protected const string SERVICE_ID = "CompatibilityMonitoring";
      /// <summary>
      /// These are the names of attributes on a parameter element, used by WriteParameterOffline
      /// and GetParameterDefaultValue.
      /// </summary>
      private const string VALUE_ATTRIBUTE = "Value";
      private const string FACTORY_VALUE_ATTRIBUTE = "FactoryValue";

      #region NESTED
      /// <summary>
      /// CompatDisconnect compares an online ADC read only with Continuous (2).
      /// </summary>
      private enum EnumADCValues
      {
         No = 0,
         Yes = 1,
         Continuous = 2
      }
      /// <summary>
      /// The numbering differs from EnumADCValues: here Continuous is 1.
      /// </summary>
      private enum EnumFLUValues
      {
         NotCont = 0,
         Continuous = 1,
         No = 2
      }
      #endregion NESTED

      private DeviceBrick currentDevice;
      /// <summary>
      /// This is null until LaunchCompatibilityCheck finds a parent that is not the device itself.
      /// </summary>
      private DeviceBrick rootDevice;
      private SystemDeviceBrick systemDevice;
      private IKernel kernel;
      /// <summary>
      /// The "as" cast leaves this null when the device's manager is a different type, and then
      /// GetParameterAttribute raises NullReferenceException.
      /// </summary>
      private readonly Ps2ParametersManager.Ps2ParametersManagerPort m_ParametersManager;
      private ServiceTools serviceTools;
      private IAttribute isDisconnectDueToFirmwareInconsistencyAtt;
      private ParametersManager.Architecture.ParametersManagerBrick provider;
      private IConfiguration ramConf;
      private ServiceTools communicationServiceTools;

      /// <summary>
      /// This holds a ServiceTools separate from serviceTools. Every online read and write in this
      /// class uses serviceTools.
      /// </summary>
      protected ServiceTools CommunicationServiceTools
      {
         get { return communicationServiceTools; }
         set { communicationServiceTools = value; }
      }

      private IParameter adcParameter;
      private IAttribute commandDisconnectAtt;
      private IParameter cmiParameter;

      /// <summary>
      /// The explicit cast of the parent raises InvalidCastException when the parent is not a
      /// SystemDeviceBrick. The constructor does not set rootDevice.
      /// </summary>
      public CompatibilityMonitoring(DeviceBrick currentDevice, ServiceTools serviceTools)
      {
         this.currentDevice = currentDevice;
         this.systemDevice = (SystemDeviceBrick)currentDevice.ParentDevice;
         this.kernel = this.currentDevice.Kernel;
         this.serviceTools = serviceTools;
         m_ParametersManager = (currentDevice.ParametersManager as Ps2ParametersManager.Ps2ParametersManagerPort);
      }

      #region ILinkerOwner

      public void NotifyAsynchronousServiceExecutionFinished(string serviceId, IServiceOwner owner, object[] result)
      {
      }

      public void NotificationLinkedDataHasChanged(object objectId, object newValue)
      {
      }

      public string InconsistentMode
      {
         get { return inconsistentMode; }
         set { inconsistentMode = value; }
      }

      /// <summary>
      /// The first FunctionsManagerBrick the kernel provides shows the dialog, and result[0] is
      /// unboxed to int. When there is no manager the method returns 0. ShowQuestionBox ignores the
      /// return value.
      /// </summary>
      private int DisplayModalDialogBox(string panelId, params object[] userData)
      {
         int ret = 0;
         IList<FunctionsManagerBrick> fctMans = kernel.ElementsProvider.GetElements<FunctionsManagerBrick>();
         if (fctMans.Count > 0)
         {
            FunctionsManagerBrick fctMan = fctMans[0];
            object[] result = fctMan.DisplayComplexDialogBox(panelId, userData);
            ret = (int)result[0];
         }
         return ret;
      }
      #endregion ILinkerOwner

      /// <summary>
      /// Both modes show the same resource message. Any other mode, including empty, skips both the
      /// dialog and the disconnect. The method always returns true.
      /// </summary>
      public bool ShowQuestionBox()
      {
         string message = "";
         switch (inconsistentMode)
         {
            case _DEVICE_INCONSISTENT:
               message = ATV71Dtm.Drive.DeviceServices.Common.Properties.Resource.FWC_STMT_CONNECTED_INCONSISTENT;
               break;
            case _DRIVE_INCONSISTENT:
               message = ATV71Dtm.Drive.DeviceServices.Common.Properties.Resource.FWC_STMT_CONNECTED_INCONSISTENT;
               break;
            default:
               break;
         }

         if (!message.Equals(""))
         {
            string panelID = "FirmwareIncompatibilityDialogBox";
            this.DisplayModalDialogBox(panelID, message);

            //restore initial  drive status
            CompatDisconnect();
         }
         return true;
      }

      private ParametersManager.Valorizations.Attributes.IAttribute GetParameterAttribute(string paramPath)
      {
         return m_ParametersManager.GetAttribute(paramPath);
      }

      /// <summary>
      /// parameterFromNVM (1) is passed as the second argument of every upload. When a parent
      /// exists, systemDevice is replaced by that parent cast to SystemDeviceBrick, and the cast
      /// fails when the parent is not one.
      /// </summary>
      public void LaunchCompatibilityCheck()
      {
         UInt16 parameterFromNVM = 1;

         if (currentDevice.ParentDevice != null && currentDevice.ParentDevice != currentDevice)
         {
            rootDevice = (DeviceBrick)currentDevice.ParentDevice;
         }
         if (rootDevice != null)
         {
            systemDevice = (SystemDeviceBrick)rootDevice;
         }
         Debug.WriteLine("LaunchCompatibilityCheck ");
         string readStatus = string.Empty;
         foreach (var compatCheckParam in compatibilityCheckParams)
         {
            ParametersManager.Valorizations.Attributes.IAttribute paramAttribute = null;
            paramAttribute = GetParameterAttribute(compatCheckParam.Value.path);
            // An empty or null string leaves localDeviceValue at its earlier value, which starts
            // at 0. UInt16.Parse throws on text that is not numeric or is above 65535.
            string value = paramAttribute.AsString();
            if (value != null && value.Length > 0)
               compatCheckParam.Value.localDeviceValue = UInt16.Parse(value);

            object remoteParamValue = serviceTools.UploadParameterValueFromAddressAsObject(compatCheckParam.Value.address, parameterFromNVM);
            if (remoteParamValue != null)
            {
               // The unboxing cast succeeds only when the upload returns a boxed UInt16.
               compatCheckParam.Value.remoteDriveValue = (UInt16)remoteParamValue;
               if (compatCheckParam.Key == "VGP")
               {
                  Trace.WriteLine("InconsistentMode VGP Remote Value : " + compatCheckParam.Value.remoteDriveValue);
                  Trace.WriteLine("InconsistentMode VGP Value from drive : " + remoteParamValue.ToString());
               }
            }
            else
               readStatus = "nullValue";
         }

         // Local values above remote mean DEVICE_INCONSISTENT; remote above local mean
         // DRIVE_INCONSISTENT. Each of VGP and VFD is compared with its own remote value: for
         // example, local VGP 5 and VFD 6 against remote VGP 3 and VFD 4 gives
         // DEVICE_INCONSISTENT. Equal values match neither branch.
         if (compatibilityCheckParams["VGP"].localDeviceValue > compatibilityCheckParams["VGP"].remoteDriveValue &&
             compatibilityCheckParams["VFD"].localDeviceValue > compatibilityCheckParams["VFD"].remoteDriveValue)
         {
            // When neither branch matches, inconsistentMode keeps whatever value it had before the
            // call.
            inconsistentMode = _DEVICE_INCONSISTENT;
         }
         else if (compatibilityCheckParams["VGP"].remoteDriveValue > compatibilityCheckParams["VGP"].localDeviceValue &&
                  compatibilityCheckParams["VFD"].remoteDriveValue > compatibilityCheckParams["VFD"].localDeviceValue)
         {
            inconsistentMode = _DRIVE_INCONSISTENT;
         }
         // One failed upload clears the mode and overrides the comparison result, so
         // ShowQuestionBox then does nothing.
         if (readStatus == "nullValue")
            inconsistentMode = string.Empty;
      }

      private void commandDisconnectAtt_ValueChanged(object sender, ParametersManager.Valorizations.Attributes.IAttribute attribute)
      {
      }

      /// <summary>
      /// The stop and disconnect steps run only when local forcing is off and the drive is
      /// connected. The closing steps run on every path and need rootDevice to be set.
      /// </summary>
      private void CompatDisconnect()
      {

         bool succeed = true;
         bool commandForcedLocal = GetCommandState(ATTRIBUTE_COMMAND_FORCED_LOCAL);
         bool commandIsConnected = GetCommandState(ATTRIBUTE_COMMAND_IS_CONNECTED);
         bool commandRunState = GetCommandState(ATTRIBUTE_COMMAND_RUN_STATE);
         bool commandMotorRunState = GetCommandState(ATTRIBUTE_MOTOR_RUN_STATE);
         bool commandIncompatible = GetCommandState(ATTRIBUTE_COMMAND_INACTIVE_FIRMWARE_INCOMPATIBLE);
         if (!commandForcedLocal)
         {
            if (commandIsConnected)
            {
               if (commandRunState)
               {
                  // Run is disallowed and a stop is commanded before ADC and FLU are read, so the
                  // parameters are handled while the drive stops.
                  SetCommandState(ATTRIBUTE_COMMAND_STATE_RUNALLOWED, false);
                  SetCommandState(ATTRIBUTE_COMMAND_STOP_STATE, true);
                  SetCommandState(ATTRIBUTE_COMMAND_RUNCOMAND_ENABALED, true);

                  object[] result;

                  // ReadParameterOnline returns 0 when the drive cannot be read, which matches
                  // neither Continuous value, so no dialog is shown.
                  uint parameter = this.ReadParameterOnline(ADC_PARAM_NAME);
                  Debug.WriteLine("CompatDisconnect ADC parameter =" + parameter);
                  if (parameter == (uint)EnumADCValues.Continuous)
                  {
                     IList<string> labels = new List<string>();
                     labels.Add(ATV71Dtm.Drive.DeviceServices.Common.Properties.Resource.ADC_PARAM_CONFIG_HEADER);
                     labels.Add(ATV71Dtm.Drive.DeviceServices.Common.Properties.Resource.DCINJECTION_DISABLE);

                     result = systemDevice.functionManager.DisplayComplexDialogBox("ConfirmDialogBoxADC", labels);
                     // A result of "1" or "0" both lead to a write. Any other value, or a null
                     // result, leaves the parameter as it is.
                     if (result != null && (result[0].ToString() == "1"
                         || result[0].ToString() == "0"))
                     {
                        // With writeDefaultValue true, WriteParameter writes the factory value to
                        // the drive and copies it into the local model only when the online write
                        // succeeds.
                        this.WriteParameter(ADC_PARAM_NAME, true);
                     }
                  }
                  parameter = this.ReadParameterOnline(FLU_PARAM_NAME);
                  Debug.WriteLine("CompatDisconnect FLU parameter =" + parameter);
                  if (parameter == (uint)EnumFLUValues.Continuous)
                  {
                     IList<string> labels = new List<string>();
                     labels.Add(ATV71Dtm.Drive.DeviceServices.Common.Properties.Resource.ADC_PARAM_CONFIG_HEADER);
                     labels.Add(ATV71Dtm.Drive.DeviceServices.Common.Properties.Resource.FLU_DISABLE);

                     result = systemDevice.functionManager.DisplayComplexDialogBox("ConfirmDialogBoxADC", labels);
                     if (result != null && (result[0].ToString() == "1"
                         || result[0].ToString() == "0"))
                     {
                        this.WriteParameter(FLU_PARAM_NAME, true);
                     }
                  }

                  // WaitTheHMISStateChange always returns true, so succeed stays true. The call
                  // blocks the thread until HMIS leaves deceleration and DC injection.
                  succeed &= WaitTheHMISStateChange();

                  IAttribute hmisAtt = currentDevice.parametersManager.GetAttribute(_HMISParamPath + "|ATB#Value");
                  // While the wait runs, GetHMISValue may have set this local attribute to "DCB"
                  // or "DEC". It is now set to "RDY".
                  hmisAtt.ChangeFromString(this, "RDY");
               }

               if (succeed)
               {
                  SetIsCommandDisconnectDueToFirmwareInconsistencyAttribute(true);
                  SetCommandState(ATTRIBUTE_COMMAND_DISCONNECT, true);
                  // This blocks until the connected state reads false, or for at most 40 polls.
                  // It always returns true.
                  succeed = WaitTheStateChange(false, ATTRIBUTE_COMMAND_IS_CONNECTED);
               }
            }
         }

         // This runs on every path, so run is allowed again even when the stop branch was skipped.
         SetCommandState(ATTRIBUTE_COMMAND_STATE_RUNALLOWED, true);

         Debug.WriteLine("CompatDisconnect succeed =" + succeed);
         // The Disconnect asynchronous service and the Disconnect function are both started, and
         // OnReadyToReleaseProtocol is then raised on the root device's services manager.
         rootDevice.ExecuteAsynchronousDeviceService("Disconnect", (IAsynchronousServiceLauncher)this);
         systemDevice.functionManager.ExecuteFunctionId("Disconnect", this);

         // end drive connection
         rootDevice.Kernel.ServicesManager.NotifyEvent(ArchitectureLayer.Services.EventsList.OnReadyToReleaseProtocol, null);

      }

      /// <summary>
      /// The parameter is cached on the first lookup that is not null. A null lookup is retried on
      /// the next call.
      /// </summary>
      private IParameter GetCmiParameter()
      {
         if (cmiParameter == null)
         {
            cmiParameter = (IParameter)currentDevice.ParametersManager.GetElement(_CMIParamPath);
         }
         return cmiParameter;
      }

      /// <summary>
      /// The method returns 0 when the parameter is missing, the system is not in synchro mode, the
      /// connection or lock fails, or the read yields null. After a successful Connect, the finally
      /// block unlocks only when the device is locked and always disconnects.
      /// </summary>
      private uint ReadParameterOnline(string parameterID)
      {
         UInt16 parameterValue = 0;

         IParameter testedParam = (IParameter)this.currentDevice.parametersManager.GetElement(string.Format(_RAMParamPath, parameterID));
         if (testedParam != null)
         {
            object drivevalue = null;
            if (systemDevice.IsInSynchroMode && serviceTools.Connect())
            {
               try
               {
                  if (serviceTools.LockDevice(LockStates.Read))
                  {
                     drivevalue = serviceTools.ReadFunction(testedParam);
                  }
               }
               finally
               {
                  if (serviceTools.DeviceIsLocked)
                  {
                     serviceTools.UnlockDevice();
                  }
                  serviceTools.Disconnect();
               }
            }

            if (drivevalue != null)
            {
               // A value above 65535 makes UInt16.Parse throw OverflowException.
               parameterValue = UInt16.Parse(drivevalue.ToString());
            }
         }

         return parameterValue;
      }

      /// <summary>
      /// The ADC parameter is cached lazily and read under a read lock, without a Connect call. The
      /// finally block unlocks whether or not the lock was taken, and the method returns 0 when no
      /// value is read.
      /// </summary>
      private uint ReadADCParameterOnline()
      {
         if (adcParameter == null)
         {
            adcParameter = (IParameter)currentDevice.parametersManager.GetElement(_ADCParamPath);
         }
         UInt16 adcParameterValue = 0;

         object drivevalue = null;
         try
         {
            if (serviceTools.LockDevice(LockStates.Read))
            {
               drivevalue = serviceTools.ReadFunction(adcParameter);
            }
         }
         finally
         {
            serviceTools.UnlockDevice();
         }

         if (drivevalue != null)
         {
            adcParameterValue = UInt16.Parse(drivevalue.ToString());
         }

         return adcParameterValue;
      }
      /// <summary>
      /// The cast keeps null when no element exists for the formatted path.
      /// </summary>
      private IParameter GetRAMParameter(string parameterID)
      {
         return (IParameter)this.currentDevice.parametersManager.GetElement(string.Format(_RAMParamPath, parameterID));
      }

      /// <summary>
      /// With writeDefaultValue false, the value written is 0. A missing parameter means nothing is
      /// written. The local model changes only after the drive accepts the write.
      /// </summary>
      private void WriteParameter(string paramereID, bool writeDefaultValue)
      {
         bool result = false;
         IParameter parameter = GetRAMParameter(paramereID);
         UInt16 valueToWrite = 0;

         if (parameter != null)
         {
               if (writeDefaultValue)
                  valueToWrite = GetParameterDefaultValue(parameter);

               result = WriteParameterOnline(parameter, valueToWrite);
               
               if (result)
               {
                  WriteParameterOffline(parameter, valueToWrite);
               }
         }
      }
      private void WriteParameterOffline(IParameter parameterToWrite, UInt16 valueToWrite)
      {
         parameterToWrite.GetAttribute(VALUE_ATTRIBUTE).ChangeFrom(this, valueToWrite);
      }

      /// <summary>
      /// A null FactoryValue makes the ToString call throw, and a value outside the UInt16 range
      /// makes Parse throw.
      /// </summary>
      private UInt16 GetParameterDefaultValue(IParameter parameter)
      {
         object factoryValue = parameter.GetAttribute(FACTORY_VALUE_ATTRIBUTE).AsObject();
         return UInt16.Parse(factoryValue.ToString());
      }

      /// <summary>
      /// The method returns false when serviceTools is null, the system is not in synchro mode, or
      /// the connection or lock fails. Only the first write sets the result. The parameter is
      /// written a second time, and CMI is written with 2, under the same lock.
      /// </summary>
      private bool WriteParameterOnline(IParameter parameterToWrite, UInt16 valueToWrite)
      {
         bool result = false;
         UInt16 cmiValue = 2;

         if (serviceTools != null)
         {
            if (systemDevice.IsInSynchroMode && serviceTools.Connect())
            {
               try
               {
                  if (serviceTools.LockDevice(LockStates.WriteParameters))
                  {
                     result = serviceTools.WriteFunction(parameterToWrite, valueToWrite);
                     serviceTools.WriteFunction(parameterToWrite, valueToWrite);
                     serviceTools.WriteFunction(GetCmiParameter(), cmiValue);
                  }
               }
               finally
               {
                  if (serviceTools.DeviceIsLocked)
                  {
                     serviceTools.UnlockDevice();
                  }
                  serviceTools.Disconnect();
               }
            }
         }
         return result;
      }

      /// <summary>
      /// The value 1 is written to the drive when that is possible. The local model receives 1 in
      /// every case, even when the online write was skipped.
      /// </summary>
      private void writeADCParameterOnline()
      {
         UInt16 parameterValue = 1;

         if (adcParameter == null)
         {
            adcParameter = (IParameter)currentDevice.parametersManager.GetElement(_ADCParamPath);
         }

         if (serviceTools != null)
         {
            if (systemDevice.IsInSynchroMode && serviceTools.Connect())
            {
               try
               {
                  if (serviceTools.LockDevice(LockStates.WriteParameters))
                  {
                     serviceTools.WriteFunction(adcParameter, parameterValue);
                  }
               }
               finally
               {
                  if (serviceTools.DeviceIsLocked)
                  {
                     serviceTools.UnlockDevice();
                  }
                  serviceTools.Disconnect();
               }
            }
         }
         writeADCParameterOffline(adcParameter, parameterValue);
      }

      /// <summary>
      /// This writes through the adcParameter field, not the ADCParam argument, so the field must
      /// already be loaded.
      /// </summary>
      protected void writeADCParameterOffline(IParameter ADCParam, UInt16 defaultValue)
      {
         adcParameter.GetAttribute(VALUE_ATTRIBUTE).ChangeFrom(this, defaultValue);
      }

      /// <summary>
      /// The timer first fires after 1 s, then every 250 ms, until HMIS is neither deceleration nor
      /// DC injection. The wait has no timeout. Timer callbacks run on pool threads one at a time,
      /// and Dispose does not wait for one already running.
      /// </summary>
      private bool WaitTheHMISStateChange()
      {
         AutoResetEvent autoEvent = new AutoResetEvent(false);
         // The three-argument constructor gives the checker the shared serviceTools, so each
         // callback connects, locks and disconnects on the same object that this class uses.
         StatusChecker statusChecker = new StatusChecker(currentDevice, systemDevice, serviceTools);

         TimerCallback tcb = statusChecker.CheckHMISStatus;

         // The event passed as timer state is the one the callback sets to release WaitOne.
         Timer stateTimer = new Timer(tcb, autoEvent, 1000, 250);

         autoEvent.WaitOne();

         stateTimer.Dispose();

         return true;
      }

      /// <summary>
      /// Polls the attribute every 250 ms after a 1 s delay until it equals waitingValue, or 40
      /// times at most.
      /// </summary>
      private bool WaitTheStateChange(bool waitingValue, string attributePath)
      {
         // With 40 polls, a value that never arrives releases the wait at the 40th callback, about
         // 1 + 39 × 0.25 = 10.75 s after the call.
         AutoResetEvent autoEvent = new AutoResetEvent(false);
         StatusChecker statusChecker = new StatusChecker(waitingValue, 40, attributePath, rootDevice);

         TimerCallback tcb = statusChecker.CheckStatus;

         Timer stateTimer = new Timer(tcb, autoEvent, 1000, 250);

         autoEvent.WaitOne();

         stateTimer.Dispose();
         return true;
      }

      /// <summary>
      /// An empty path returns false without any lookup. Otherwise the attribute comes from
      /// rootDevice, which must be set.
      /// </summary>
      public bool GetCommandState(string attributePath)
      {
         bool state = false;
         if (!string.IsNullOrEmpty(attributePath))
         {
            ParametersManager.Valorizations.Attributes.IAttribute attribute = rootDevice.extraDataParametersManager.GetAttribute(attributePath);
            state = attribute.AsBoolean();
         }
         return state;
      }

      private void SetIsCommandDisconnectDueToFirmwareInconsistencyAttribute(bool isDueToFirmwareInconsistency)
      {
         if (isDisconnectDueToFirmwareInconsistencyAtt == null)
         {
            isDisconnectDueToFirmwareInconsistencyAtt = (IAttribute)rootDevice.ExtraDataParametersManager.GetElement(ATTRIBUTE_COMMAND_INACTIVE_FIRMWARE_INCOMPATIBLE);
         }

         isDisconnectDueToFirmwareInconsistencyAtt.ChangeFrom(this, isDueToFirmwareInconsistency);
      }

      /// <summary>
      /// The method returns the ChangeFrom result, and every caller in this class ignores it.
      /// </summary>
      private bool SetCommandState(string attributePath, bool value)
      {
         bool state = false;
         if (!string.IsNullOrEmpty(attributePath))
         {
            ParametersManager.Valorizations.Attributes.IAttribute attribute = rootDevice.extraDataParametersManager.GetAttribute(attributePath);
            state = attribute.ChangeFrom(this, value);
         }
         return state;
      }

      #region Nested class
      /// <summary>
      /// Because this is a class, the dictionary entries are changed in place. The value fields
      /// start at 0.
      /// </summary>
      private class sAddressPath
      {
         public UInt16 address;
         public string path;
         public UInt16 remoteDriveValue;
         public UInt16 localDeviceValue;
      }

      /// <summary>
      /// Each constructor serves one wait. The first sets up CheckStatus polling of a boolean
      /// attribute. The second sets up CheckHMISStatus polling of the drive. CheckStatus on an
      /// instance from the second constructor has a null path, so it never signals.
      /// </summary>
      class StatusChecker
      {
         private bool valuerWaiting;
         private int invokeCount;
         private int maxCount;
         private string path;
         private DeviceBrick device;
         private SystemDeviceBrick systemDevice;

         private IParameter ADCParam;
         private IAttribute ADCParamAtt;
         private ServiceTools serviceTools;

         public StatusChecker(bool valueWaiting, int count, string attributePath, DeviceBrick device)
         {
            invokeCount = 0;
            maxCount = count;
            path = attributePath;
            this.device = device;
            valuerWaiting = valueWaiting;
         }
         public StatusChecker(DeviceBrick device, SystemDeviceBrick systemDevice, ServiceTools serviceTools)
         {
            this.device = device;
            this.systemDevice = systemDevice;
            this.serviceTools = serviceTools;
            ADCParam = (IParameter)device.parametersManager.GetElement(_ADCParamPath);
            ADCParamAtt = device.parametersManager.GetAttribute(_ADCAttributePath);
         }

         // This method is called by the timer delegate.
         public void CheckStatus(Object stateInfo)
         {
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
            if (!string.IsNullOrEmpty(path))
            {
               ParametersManager.Valorizations.Attributes.IAttribute attribute = device.extraDataParametersManager.GetAttribute(path);
               bool state = attribute.AsBoolean();
               // The count rises only while a path is set, and it is reset when the checker
               // signals. For example, when waiting for false while the attribute stays true, the
               // 40th call signals.
               invokeCount++;
               if (state == valuerWaiting || invokeCount >= maxCount)
               {
                  invokeCount = 0;
                  autoEvent.Set();
               }
            }
         }
         #region CONVERSION
         /// <summary>
         /// The first byte is the high byte: {0x12, 0x34} gives 0x1234, which is 4660. An array
         /// with fewer than two bytes throws IndexOutOfRangeException.
         /// </summary>
         public Int32 ConvertToInt(Byte[] inTwoBytePassword)
         {
            Int32 leftbyteValue = inTwoBytePassword[0];
            Int32 rightbyteValue = inTwoBytePassword[1];

            // shift high byte 8 bits (multiplying by 256)
            leftbyteValue <<= 8;

            // combine results
            Int32 password = leftbyteValue + rightbyteValue;

            return password;
         }
         #endregion CONVERSION

         /// <summary>
         /// CheckHMISStatus keeps waiting while HMIS reads either of these values.
         /// </summary>
         private enum EnumHMIS
         {
            CurrentDCInjection = 1,
            Decceleration = 6
         }

         // This method is called by the timer delegate. For HMIS (CUI state )
         public void CheckHMISStatus(Object stateInfo)
         {
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
            // Overlapping callbacks take turns, so none unlocks the drive under another's read.
            lock (this)
            {
               // A failed read returns 0, which matches neither value, so the wait ends.
               uint value = GetHMISValue();
               if (value != (uint)EnumHMIS.Decceleration && value != (uint)EnumHMIS.CurrentDCInjection)
               {
                  autoEvent.Set();
               }
            }
         }

         /// <summary>
         /// The method returns 0 when the connection, lock or read fails. The finally block unlocks
         /// and disconnects whether or not the lock was taken.
         /// </summary>
         private uint GetHMISValue()
         {
            UInt16 HMISParameterValue = 0;

            IParameter testedParam = (IParameter)this.device.parametersManager.GetElement(_HMISParamPath);
            var fromDriveParamValue = testedParam.GetAttribute("Value");
            try
            {
               if (testedParam != null && serviceTools.Connect())
               {
                  if (serviceTools.LockDevice(LockStates.Read))
                  {
                     object drivevalue = serviceTools.ReadFunction(testedParam);
                     if (drivevalue != null)
                     {
                        HMISParameterValue = UInt16.Parse(drivevalue.ToString());
                     }
                  }
               }
            }
            finally
            {
               serviceTools.UnlockDevice();
               serviceTools.Disconnect();
            }
            // Only the two waited-on states update the local Value attribute. Any other value
            // leaves it unchanged.
            switch (HMISParameterValue)
            {
               case (ushort)EnumHMIS.CurrentDCInjection:
                  fromDriveParamValue.ChangeFromString(this, "DCB");
                  break;
               case (ushort)EnumHMIS.Decceleration:
                  fromDriveParamValue.ChangeFromString(this, "DEC");
                  break;
            }
            return HMISParameterValue;
         }
      }
      #endregion Nested class
   }
}
