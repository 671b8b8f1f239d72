/*
 * Runs a parameter transfer to or from a drive as a synchronous service, and leaves the wire
 * operations to abstract members: locking, consistency handling, file and parameter transfer, and
 * connection checks. DoExecute reads the applicative connection status, asks CanLaunchTransfer and
 * creates a progress indicator. It then connects, may unlock protections, and calls LaunchTransfer
 * twice: a counting pass, then a transfer pass. DowngradeMode picks the data path: parameters one
 * by one, or UmasFileDescriptor files per configuration followed by option board parameter blocks.
 * State shared across these steps lives in instance fields, notably connectedAtt, which
 * RetreiveConnectionStatus must set before Connect or Disconnect write through ChangeStateTo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using log4net;

using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using DD.FM.Architecture;
using DD.ProtMgr.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Properties;
using ProgressIndicator = ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ProgressIndicator;
using UmasFileDescriptor = ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.UmasFileDescriptor;
using ConnectionManagerTool = ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ConnectionManagerTool;

namespace ATV71Dtm.Drive.DeviceServices.Common.Communication
{
    /// <summary>
    /// Subclasses set ServiceTools, TransferGroupId, OBTransferGroupId and the mode flags before
    /// execution and supply the abstract operations; the virtual hooks such as AfterConnect,
    /// BeforeConfigurationTransfer and InitializeUmasFiles default to success.
    /// </summary>
    public abstract class TransferService : ArchitectureLayer.Services.SynchronousService
    {
        protected TransferService(string serviceId, DD.SysDev.Architecture.IDeviceBrick serviceOwner)
            : base(serviceId, (IServiceOwner)serviceOwner)
        {
            // When serviceOwner is null, systemDevice and ps2ParametersManager stay null, so
            // members that dereference systemDevice, such as DowngradedCom, cannot be used.
            device = serviceOwner;
            if (device != null)
            {
                // systemDevice is the topmost ancestor found by GetRootDevice; the extra-data
                // attributes and the option board topology are read from it rather than from the
                // owning device.
                systemDevice = (DeviceBrick)GetRootDevice((DeviceBrick)device);
                // The as-cast leaves ps2ParametersManager null if the device's parameter manager
                // does not implement IPs2ParametersManagerPort; LaunchTransfer then moves nothing
                // and SwitchLocalAndRemoteConf returns false.
                ps2ParametersManager = device.ParametersManager as IPs2ParametersManagerPort;
            }
        }

        #region !OutMode results according with OutMode string values

        /// <summary>
        /// Returned by CanLaunchTransfer: when canLaunchTransfer is false, DoExecute skips
        /// connecting entirely and returns transferServiceResult as the service result, so a
        /// refused transfer can still report success.
        /// </summary>
        protected struct CanLaunchTransferResult
        {
            public bool canLaunchTransfer;
            public bool transferServiceResult;

            public CanLaunchTransferResult(bool canLaunchTransfer, bool transferServiceResult)
            {
                this.canLaunchTransfer = canLaunchTransfer;
                this.transferServiceResult = transferServiceResult;
            }
        }

        /// <summary>
        /// DisplayModalDialogBox returns these values as int and falls back to mrCancel when no
        /// functions manager is available.
        /// </summary>
        public enum ModalResult
        {
            mrCancel = 0,
            mrOk = 1,
            mrHelp = 2,
            mrNone = 3,
            mrError = 4,
            mrCancelConfirm = 5
        }

        #endregion

        #region !Log4Net
        /// <summary>
        /// Gives subclasses the logger named by _DtmDriveTransfertDebugLoggerId; DoExecute writes a
        /// warning to it when connections remain open, but only if warnings are enabled.
        /// </summary>
        protected log4net.ILog TransfertDebugLogger
        {
            get
            {
                return transfertDebugLogger;
            }
        }
        #endregion

        #region !ServiceTools service tool manager management

        /// <summary>
        /// Gets or sets a ServicesTools object allowing to access communication
        /// services.
        /// </summary>
        protected ServiceTools ServiceTools
        {
            get
            {
                return serviceTools;
            }
            set
            {
                serviceTools = value;
                // Setting the tools also hands them this service's parameter manager port; a null
                // value is stored without that step. ServiceTools must be set before DoExecute,
                // since the connection, lock and stop-request members all dereference it.
                if (serviceTools != null)
                {
                    serviceTools.ParametersManager = ps2ParametersManager;
                }
            }
        }

        protected ConfigurationTools ConfigurationTools
        {
            get
            {
                return configurationTools;
            }
        }

        /// <summary>
        /// Selects LaunchDowngradedTransfer instead of LaunchOptimizedTransfer and changes the flag
        /// given to the ProgressIndicator; this class never derives it from the DowngradedCom
        /// attribute.
        /// </summary>
        protected bool DowngradeMode
        {
            get
            {
                return downgradedMode;
            }
            set
            {
                downgradedMode = value;
            }
        }

        #endregion

        #region !Device management

        /// <summary>
        /// Gets the current device.
        /// </summary>
        protected DD.SysDev.Architecture.IDeviceBrick Device
        {
            get
            {
                return device;
            }
        }

        /// <summary>
        /// Gets or sets transfer group id.
        /// </summary>
        protected string TransferGroupId
        {
            get
            {
                return transferGroupId;
            }
            // A null or empty id makes LaunchTransfer skip all models and succeed without moving
            // any data.
            set
            {
                transferGroupId = value;
            }
        }
        /// <summary>
        /// Gets or sets option board transfer group id.
        /// </summary>        
        protected string OBTransferGroupId
        {
            get
            {
                return OBtransferGroupId;
            }
            // Read by TransferDriveOptionBoardParameters to find the option board group in the
            // DeviceParameters model.
            set
            {
                OBtransferGroupId = value;
            }
        }

        /// <summary>
        /// Gets or sets transfer progress title.
        /// </summary>
        protected string TransferProgressTitle
        {
            get
            {
                return transferProgressTitle;
            }
            set
            {
                transferProgressTitle = value;
            }
        }

        /// <summary>
        /// Gets a IPs2ParametersManagerPort interface allowing to access parameter manager services.
        /// </summary>
        protected IPs2ParametersManagerPort Ps2ParametersManager
        {
            get
            {
                return ps2ParametersManager;
            }
        }

        /// <summary>
        /// check if downgraded compatibility is to be done
        /// </summary>
        /// <returns></returns>
        protected bool DowngradedCom()
        {
            // This and the two readers below look up attributes in the root device's extra-data
            // parameter manager by fixed relative paths and use the cast result directly.
            IAttribute downgradeAtt = (IAttribute)systemDevice.ExtraDataParametersManager.GetElement(DOWNGRADEDCOMPATH);
            return downgradeAtt.AsBoolean();
        }

        /// <summary>
        /// Gets the downgraded mode
        /// </summary>
        /// <returns></returns>
        protected string DowngradedMode()
        {
            IAttribute downgradedmodeAtt = (IAttribute)systemDevice.ExtraDataParametersManager.GetElement(DOWNGRADEDMODEPATH);
            return downgradedmodeAtt.AsString();
        }

        /// <summary>
        /// Gets the compatibility mode
        /// </summary>
        /// <returns></returns>
        protected string CompatibilityMode()
        {
            IAttribute compmodeAtt = (IAttribute)systemDevice.ExtraDataParametersManager.GetElement(COMPATIBILITYMODEPATH);
            return compmodeAtt.AsString();
        }
        #endregion

        #region Modal dialog management

        /// <summary>
        /// Displays a modal dialog box and returns the user choice.
        /// </summary>
        /// <param name="panelId">Panel id to display.</param>
        /// <returns>The dialog result value according with user action.</returns>        
        protected int DisplayModalDialogBox(string panelId, params object[] userData)
        {

            // Only the first FunctionsManagerBrick found is used; with none, no dialog is shown
            // and mrCancel (0) is returned. The first element of the dialog result is taken as the
            // user's choice and must be a boxed int.
            int dialogResult = (int)ModalResult.mrCancel;
            IList<DD.FM.Architecture.FunctionsManagerBrick> functionManagers = kernel.ElementsProvider.GetElements<DD.FM.Architecture.FunctionsManagerBrick>();
            if (functionManagers.Count > 0)
            {
                FunctionsManagerBrick unFMBrick = functionManagers[0];
                object[] res = unFMBrick.DisplayComplexDialogBox(panelId, userData);
                dialogResult = (int)res[0];
            }            
            return dialogResult;

        }
        #endregion

        #region Transfer management

        private const string _FunctionNameDoExecute = "DoExecute";
        private const string _ConnectionNotClosed = "{0}-{1} : all connections have not been closed.";

        /// <summary>
        /// Exécute le processus de transfert de configuration
        /// </summary>
        /// <returns>True si le processus de
        /// transfert s'est déroulé correctement.</returns>
        protected override object[] DoExecute(params object[] arguments)
        {
            // The status must be read first: it stores connectedAtt, which Connect and Disconnect
            // write through ChangeStateTo, and the returned flag decides whether those state
            // writes happen at all. IsIt3rdPartyContainer is called only to cache isPS3FdtAtt; its
            // return value is discarded.
            bool connected = RetreiveConnectionStatus();
            IsIt3rdPartyContainer();

            // Progress inidicator initialization
            uint nbConfig = GetNbConf();
            // Stays false unless a connection succeeds, so a failed Connect yields false even
            // though the finally block still runs its cleanup.
            bool returnResult = false;
           
            #region !Transfer possibility determination and eventual interruption
            CanLaunchTransferResult canLaunchTransferResult = CanLaunchTransfer();
            #endregion            

            #region !Launch transfer if possible
            // Since _FirstConfigurationIndex is zero and nbConfig is unsigned, every count passes
            // the next check; a refused launch is the only path that skips connecting.
            if (canLaunchTransferResult.canLaunchTransfer)
            {
                if (nbConfig >= _FirstConfigurationIndex)
                {
                    // Reset umas file descriptors
                    ResetUmasFiles();

                    if (!DowngradeMode)
                    {
                        // The fourth argument is true outside downgrade mode and false inside it;
                        // in downgrade mode the counting pass of LaunchTransfer adds one step per
                        // parameter to the indicator's total.
                        progressIndicator = new ProgressIndicator(Device, TransferGroupId, nbConfig, true, UseFdtProgressIndicator, TransferProgressTitle);
                    }
                    else
                    {
                        progressIndicator = new ProgressIndicator(Device, TransferGroupId, nbConfig, false, UseFdtProgressIndicator, TransferProgressTitle);
                    }
                    

                    try
                    {
                        // Connection
                        if (Connect(connected) == true)
                        {
                            // Overwritten at once by AfterConnect, so a hook returning false skips
                            // protection unlock and data transfer but still reaches
                            // BeforeDisconnect and the cleanup in finally.
                            returnResult = true;

                            returnResult = AfterConnect();
                            Trace.WriteLine("I am checking for AfterConnect in transferService");
                            if (returnResult)
                            {
                                bool canExecuteTransfer = true;
                                #region !Protection unlock
                                if (CheckProtection)
                                {
                                    // Unlock answer rules: null fails the transfer; element 1 true
                                    // proceeds regardless of element 0; otherwise element 0
                                    // decides both the result and whether to transfer. With the
                                    // default {true, true} the transfer proceeds. Both elements
                                    // must be boxed bools.
                                    object[] protectionUnlockResult = _ProtectionUnlock(device);
                                    if (protectionUnlockResult == null)
                                    {
                                        returnResult = false;
                                    }

                                    canExecuteTransfer = returnResult;

                                    if (returnResult)
                                    {
                                        if ((bool)protectionUnlockResult[1])
                                        {
                                            canExecuteTransfer = true;
                                        }
                                        else
                                        {
                                            returnResult = (bool)protectionUnlockResult[0];
                                            if (returnResult)
                                            {
                                                canExecuteTransfer = true;
                                            }
                                            else
                                            {
                                                canExecuteTransfer = false;
                                            }
                                        }
                                    }
                                }
                                #endregion
                                if (canExecuteTransfer)
                                {
                                    // The first call only counts steps, the second moves data; &=
                                    // always evaluates its right side, so the transfer pass still
                                    // runs after a failed counting pass, though the combined
                                    // result stays false.
                                    returnResult &= LaunchTransfer(true);

                                    returnResult &= LaunchTransfer(false);

                                }
                            }

                            // Transfer pre disconnect operations
                            returnResult &= BeforeDisconnect();

                            // Display dialog danger if transfer is interruped and drive is running
                            if (!returnResult && !serviceTools.CheckCommunicationLoss())
                            {
                                // The danger popup appears only when the transfer failed without
                                // communication loss and this check reports the motor running.
                                // MotorIsRunning opens its own read connection. More than one
                                // configuration must also be involved, and the refresh state must
                                // not be EXECUTE_INPROGRESS.
                                if (MotorIsRunning())
                                {
                                    uint nbConfiguration = GetNbConf();
                                    // The refresh state path carries a {0} placeholder that is
                                    // filled with the domain id to address the extra-data
                                    // parameter model.
                                    IAttribute refreshStateAtt = ElementPath.GetExistingAttribute(String.Format(_RefreshStatePath, kernel.DomainId), kernel);
                                    if (nbConfiguration > 1 && !refreshStateAtt.AsString().Equals("EXECUTE_INPROGRESS"))
                                    {
                                        FunctionsManagerBrick myFMBrick = InitializeFuncManager();
                                        // Display popup
                                        myFMBrick.DisplayComplexDialogBoxNoBorder(_TransferInterruptionDangerScreenGuiId);
                                    }
                                }
                            }
                        }
                        else if (serviceTools.CheckCommunicationLoss())
                        {
                            // A failed Connect reports an error only when ServiceTools detects
                            // communication loss; other connection failures return false without a
                            // notification.
                            kernel.ServicesManager.NotifyError(ErrorLevel.NonBlocking, Resource.UPLOAD_FAILED);
                        }
                    }
                    finally
                    {
                        // Unlocking the device
                        if (DeviceIsLocked)
                        {
                            // Each cleanup step can only turn a true result into false: a
                            // successful transfer followed by a failed unlock ends as false, and
                            // an earlier false stays false whatever the unlock returns. Unlock
                            // runs before disconnect.
                            bool unlockResult = UnlockDevice();
                            returnResult = (returnResult) ? unlockResult : false;
                        }

                        // Deconnection
                        if (IsConnected)
                        {
                            bool disconnectResult = Disconnect(connected);
                            returnResult = (returnResult) ? disconnectResult : false;
                        }

                        // Called on every launched run, even when Connect failed; a false answer
                        // is logged as a warning with the class name and method name and fails the
                        // service.
                        bool allConnectionClosed = CheckConnectionClosed();
                        if (allConnectionClosed == false && TransfertDebugLogger.IsWarnEnabled)
                        {
                            TransfertDebugLogger.Warn(string.Format(
                                CultureInfo.InvariantCulture,
                                _ConnectionNotClosed,
                                GetType().FullName,
                                _FunctionNameDoExecute));
                        }
                        returnResult = (returnResult) ? allConnectionClosed : false;
                    }
                }
            }
            else
            {
                returnResult = canLaunchTransferResult.transferServiceResult;
            }
            #endregion

            // The service result is a one-element array holding the boolean outcome.
            return new object[] { returnResult };
        }
        #endregion

        
        #region Functions manager access
        private DD.FM.Architecture.FunctionsManagerBrick InitializeFuncManager()
        {
            // The brick path is FUNCTION_MANAGER_BRICK_PATH with the current domain id substituted
            // for {0}.
            return kernel.ElementsProvider.GetElement<DD.FM.Architecture.FunctionsManagerBrick>(string.Format(FUNCTION_MANAGER_BRICK_PATH, kernel.DomainId));
        }
        #endregion

        #region DefferedChangeStatesToPerform

        private void ChangeStateTo(uint newState)
        {
            // connectedAtt is null until RetreiveConnectionStatus has run, so Connect and
            // Disconnect rely on DoExecute calling it first. The values written are the
            // applicative state ids declared among the constants.
            connectedAtt.ChangeFrom(this, newState);
        }

        #endregion

        #region Progress indicator

        /// <summary>
        /// Returns MonoConf unless overridden; the mode decides, through GetNbConf, the progress
        /// setup, the configuration loop and the configuration count checked before the danger
        /// popup.
        /// </summary>
        protected virtual ConfigurationTools.ConfigurationMode GetConfMode()
        {
            return ConfigurationTools.ConfigurationMode.MonoConf;
        }

        protected virtual uint GetNbConf(ConfigurationTools.ConfigurationMode currentConfMode)
        {
            return ConfigurationTools._GetNbConf(currentConfMode);
        }

        protected virtual uint GetNbConf()
        {
            return ConfigurationTools._GetNbConf(GetConfMode());
        }

        protected virtual IList<Ps2ParametersManagerBrick.eConfId> GetConfigurationsToTransfer()
        {
            List<Ps2ParametersManagerBrick.eConfId> configurationsToTransfer = new List<Ps2ParametersManagerBrick.eConfId>();

            uint nbConf = GetNbConf();
            Ps2ParametersManagerBrick.eConfId confId = 0;
            // Ids are produced by counting up from the enum's zero value: nbConf 3 yields 0, 1 and
            // 2, and nbConf 0 yields an empty list, so the per-configuration loop does nothing.
            for (uint i = 0; i < nbConf; i++)
            {
                configurationsToTransfer.Add(confId);
                confId++;
            }

            return configurationsToTransfer;
        }

        protected bool SwitchLocalAndRemoteConf(Ps2ParametersManagerBrick.eConfId configurationId)
        {
            bool result = false;

            if (Ps2ParametersManager != null)
            {
                // The local active configuration is switched first, and the drive only if that
                // succeeds, using the drive id converted from the local one. A null parameter
                // manager gives false, and a successful local switch is left in place when the
                // remote switch fails.
                result = Ps2ParametersManager.SetActiveConfiguration(configurationId);
                if (result)
                {
                    result = SwitchRemoteConf(ConfigurationTools._ConvertPmToDriveConfiguration(configurationId));
                }
            }

            return result;
        }

        protected Ps2ParametersManagerBrick.eConfId GetLocalActiveConf()
        {
            return Ps2ParametersManager.GetActiveConfiguration();
        }

        protected bool SwitchRemoteConf(ConfigurationTools.ConfigurationId newConf)
        {
            bool result = false;

            // No is never sent to the drive and counts as a failure.
            if (newConf != ConfigurationTools.ConfigurationId.No)
            {
                result = ServiceTools.SwitchRemoteConfiguration(newConf);
            }

            return result;
        }

        protected ConfigurationTools.ConfigurationId GetRemoteActiveConf()
        {
            return ConfigurationTools._GetDriveActiveConfiguration(ServiceTools, Ps2ParametersManager);
        }

        protected virtual IProtocolsManagerPort ProtocolsManager
        {
            get
            {
                return ServiceTools.ProtocolsManager;
            }
        }
        #endregion

        #region Connection

        private const string FUNCTION_MANAGER_BRICK_PATH = 
            "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string _PMID_SYSTEMDEVICEMODULE_EXTRADATAPM =
           "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        private const string _RefreshStatePath =
                "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel" +
                "|MDL#Environment|CFG#States|CFG#ApplicativeStates" +
                "|PRM#RefreshFunctionStatus|ATB#value";


        private bool RetreiveConnectionStatus()
        {
            bool connected = false;
            String pmID = kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            String pathConnecte = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#ConnexionStatus|ATB#value";
            ParametersManager.Architecture.ParametersManagerBrick cdpm = kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(pmID);
            // The status attribute is cached in connectedAtt for later state writes. Only a value
            // that is a boxed uint equal to 1 counts as connected; a null value means not
            // connected, and the unboxing cast requires a uint.
            connectedAtt = (IAttribute)cdpm.GetElement(pathConnecte);
            object connectedObj = connectedAtt.AsObject();
            if (connectedObj != null)
            {
                connected = (uint)connectedObj == 1;
            }
            return connected;
        }

        protected virtual bool IsIt3rdPartyContainer()
        {
            bool isPs3Fdt = false;
            String pmID = kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            String pathPs3Fdt = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#IsPS3Fdt";
            ParametersManager.Architecture.ParametersManagerBrick cdpm = kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(pmID);
            // Caches isPS3FdtAtt and returns true when the IsPS3Fdt attribute is false.
            isPS3FdtAtt = (IAttribute)cdpm.GetElement(pathPs3Fdt);
            isPs3Fdt = isPS3FdtAtt.AsBoolean();
           
            return !isPs3Fdt;
        }

        /// <summary>
        /// Establishes the connection with the drive.
        /// </summary>
        /// <returns>True if the connection has been successfully established.</returns>
        protected virtual bool Connect(bool transferDuringSynchroMode)
        {
            // transferDuringSynchroMode receives the status read by DoExecute. When the
            // application already reports itself connected, the applicative state is left alone.
            // Otherwise the state becomes 2 (connect) and then 1 or 0, depending on
            // ServiceTools.Connect.
            bool result = true;
            if (!transferDuringSynchroMode)
            {
                ChangeStateTo(_ConnectStateId);
            }
            
            result = ServiceTools.Connect();
            if (!transferDuringSynchroMode)
            {
                ChangeStateTo(result ? _OnLineStateId : _OffLineStateId);
            }

            return result;
        }

        /// <summary>
        /// Terminates the connection with the drive.
        /// </summary>
        /// <returns>True if the drive isdisconnected.</returns>
        protected virtual bool Disconnect(bool transferDuringSynchroMode)
        {
            // Mirrors Connect: state 3 while disconnecting, then 0 only if ServiceTools.Disconnect
            // succeeds, so a failed disconnect leaves the state at 3. No state is written when the
            // application was already connected before the transfer.
            bool result = true;
            if (!transferDuringSynchroMode)
            {
                ChangeStateTo(_DisconnectStateId);
            }
            
            result = ServiceTools.Disconnect();
            if (result && !transferDuringSynchroMode)
            {
                ChangeStateTo(_OffLineStateId);
            }

            return result;
        }

        protected virtual string ConnectionId
        {
            get
            {
                return ServiceTools.ConnectionId;
            }
        }

        protected virtual bool IsConnected
        {
            get
            {
                return ServiceTools.IsConnected;
            }
        }
        #endregion

        #region Device utilisation

        /// <summary>
        /// Unlocks the device.
        /// </summary>
        /// <returns>True if the device has been successfully unlocked</returns>
        protected virtual bool UnlockDevice()
        {
            // Called from the finally blocks of LaunchOptimizedTransfer and DoExecute, each only
            // while DeviceIsLocked holds, so DoExecute's call is skipped when the lock was already
            // released.
            return ServiceTools.UnlockDevice();
        }


        protected virtual bool DeviceIsLocked
        {
            get
            {
                return ServiceTools.DeviceIsLocked;
            }
        }

        protected virtual Object UntypedLockId
        {
            get
            {
                return ServiceTools.UntypedLockId;
            }
        }

        #endregion

        #region Tasting methods that are overridden by International SubClasses

        protected virtual bool AfterConnect()
        {
            // Runs right after a successful connection; returning false skips protection unlock
            // and all data transfer.
            return true;
        }

        protected virtual bool BeforeDisconnect()
        {
            // Runs after the transfer attempt and before cleanup, even when AfterConnect failed;
            // its result is ANDed into the service result.
            return true;
        }

        #endregion

        #region Communication failure handling

        protected virtual bool HasCommunicationFailure
        {
            get
            {
                return ServiceTools.HasGlobalCommunicationLoss;
            }
        }

        protected virtual bool HasToStopDataTransfer
        {
            get
            {
                // Polled before and between models, parameters and configurations; once it turns
                // true the loops stop without marking the result false.
                return ServiceTools.HasToStopDataTransfer;
            }
        }
        #endregion

        #region Progress indicator management

        /// <summary>
        /// Gets or sets Fdt progress indicator state.
        /// </summary>
        protected bool UseFdtProgressIndicator
        {
            get
            {
                // Read when DoExecute creates the ProgressIndicator, so a change after that point
                // does not affect the current run.
                return useFdtProgressIndicator;
            }
            set
            {
                useFdtProgressIndicator = value;
            }
        }

        /// <summary>
        ///Gets transfer process progress indicator.
        /// </summary>
        protected ProgressIndicator ProgressIndicator
        {
            get
            {
                // The progress members dereference the indicator created in DoExecute, so they are
                // usable only during a run that got past CanLaunchTransfer.
                return progressIndicator;
            }
        }

        /// <summary>
        /// Gets or sets de total progression.
        /// </summary>
        protected uint TotalProgress
        {
            get
            {
                return ProgressIndicator.TotalProgression;
            }
            set
            {
                ProgressIndicator.TotalProgression = value;
            }
        }

        protected uint CurrentProgress
        {
            get
            {
                return ProgressIndicator.CurrentProgression;
            }
            set
            {
                ProgressIndicator.CurrentProgression = value;
            }
        }

        #endregion

        protected virtual CanLaunchTransferResult CanLaunchTransfer()
        {
            // Allows every launch; an override returning canLaunchTransfer false makes DoExecute
            // return transferServiceResult without connecting.
            return new CanLaunchTransferResult(true, true);
        }

        #region Download/Upload

        /// <summary>
        /// Launches the transfer of all loaded parameter blocks.
        /// </summary>
        /// <returns>True if all blocks are successfully transfered.</returns>
        private bool LaunchTransfer(bool computeTotalProgression)
        {
            // Called twice per run from DoExecute. Without a group id or parameter manager it
            // returns true and transfers nothing. Each model containing the group is processed in
            // order, models lacking it are skipped, and the loop stops at the first failure or
            // stop request.
            bool returnValue = true;
            Trace.WriteLine("I am checking for LaunchTransfer" + computeTotalProgression);
                     
            if (!HasToStopDataTransfer)
            {
                // Transfer the list of parameters to drive
                bool hasTransferGroup = !String.IsNullOrEmpty(TransferGroupId);
                if (hasTransferGroup && Ps2ParametersManager != null)
                {
                    IList<IModel> models = Ps2ParametersManager.GetModels();
                    IGroup transferGroup;
                    foreach (IModel model in models)
                    {
                        transferGroup = model.GetGroup(TransferGroupId);

                        if (transferGroup != null)
                        {
                            // Transfer only the minimum of data required for downgrade.
                            if (DowngradeMode)
                            {
                                // In the counting pass the downgraded path adds one total step per
                                // parameter, while the optimized path does nothing and returns
                                // true; its steps are advanced per transferred file in
                                // TransferUmasFiles.
                                returnValue &= LaunchDowngradedTransfer(transferGroup, computeTotalProgression);

                            }
                            else
                            {
                                bool transfertIsOk = LaunchOptimizedTransfer(transferGroup, computeTotalProgression);
                                Trace.WriteLine("I am checking for LaunchTransfer transfertIsOk" + transfertIsOk);
                                returnValue &= transfertIsOk;
                            }
                        }

                        if (!returnValue || HasToStopDataTransfer)
                        {
                            break;
                        }
                    }
                }
            }

            return returnValue;
        }

        private bool LaunchDowngradedTransfer(IGroup transferGroup, bool computeTotalProgression)
        {
            // Walks the group depth first: its own parameters, then each subgroup recursively. A
            // group with 3 parameters and one subgroup with 2 adds 5 to TotalProgress in the
            // counting pass. In the transfer pass CurrentProgress advances only for parameters
            // that transferred, and the first failure stops both loops.
            bool result = true;
            if (!HasToStopDataTransfer)
            {
                foreach (IParameter parameter in transferGroup.GetParameters())
                {
                    // For the simulation stepping only the progression will be incremented.
                    if (computeTotalProgression)
                    {
                        TotalProgress += 1;
                    }
                    else
                    {
                        bool transferResult = TransferParameter(parameter);
                        if (transferResult)
                        {
                            CurrentProgress += 1;
                        }
                        result &= transferResult;
                    }

                    if (!result || HasToStopDataTransfer)
                    {
                        break;
                    }
                }

                if (result)
                {
                    foreach (IGroup subGroup in transferGroup.GetSubgroups())
                    {
                        result &= LaunchDowngradedTransfer(subGroup, computeTotalProgression);
                        if (!result)
                        {
                            break;
                        }
                    }
                }
            }
            return result;
        }

        private bool LaunchOptimizedTransfer(IGroup transferGroup, bool computeTotalProgression)
        {
            bool result = true;
            // Read once; only a count above one makes each configuration switch locally and on the
            // drive, so a single configuration is transferred as whichever is currently active.
            int nbConf = (int)GetNbConf();
            if (!HasToStopDataTransfer)
            {
                if (nbConf >= 0)
                {
                    // The counting pass skips everything here, so descriptors are added, the
                    // device locked and files sent only in the second pass.
                    if (!computeTotalProgression)
                    {
                        foreach (IGroup subGroup in transferGroup.GetSubgroups())
                        {
                            // One descriptor is built per direct subgroup; a null descriptor makes
                            // AddUmasFile fail and stops before locking, leaving the transfer
                            // false.
                            UmasFileDescriptor umasFileDescriptor = UmasFileDescriptor._CreateUmasFileDescriptor(subGroup);
                            result &= AddUmasFile(umasFileDescriptor);
                            if (!result)
                            {
                                break;
                            }
                        }
                        if (result)
                        {
                            // One device lock covers all configurations; the finally below
                            // releases it if still held, also when a later step threw.
                            result = LockDevice();
                        }
                        try
                        {
                            if (result)
                            {
                                Trace.WriteLine("I am checking for transferResult in the TransferService");
                                PreUploadParameters();

                                IList<Ps2ParametersManagerBrick.eConfId> configurationsToTransfer = GetConfigurationsToTransfer();

                                // Per configuration the steps run as a chain, each only after the
                                // previous succeeded. When there are several configurations, it
                                // first switches. Then come InitializeUmasFiles and
                                // BeforeConfigurationTransfer, the file transfer with consistency
                                // handling, AfterConfigurationTransfer and FinalizeUmasFiles. The
                                // same descriptor list is reused for every configuration.
                                foreach (Ps2ParametersManagerBrick.eConfId confId in configurationsToTransfer)
                                {
                                    if (nbConf > 1)
                                    {
                                        result = SwitchLocalAndRemoteConf(confId);
                                    }

                                    if (result)
                                    {
                                        result = InitializeUmasFiles(confId);
                                    }
                                    if (result)
                                    {
                                        result = BeforeConfigurationTransfer();
                                    }
                                    if (result)
                                    {
                                        try
                                        {
                                            // Consistency handling is disabled around the file
                                            // transfer. If re-enabling it succeeds, the device is
                                            // locked again before the next configuration. A failed
                                            // file transfer or a failed relock fails the transfer.
                                            LockDisableConsistency();
                                            result = TransferUmasFiles();
                                            // LockDevice stands before the && so it runs even when
                                            // the file transfer failed; its result and the
                                            // transfer result must both be true to continue.
                                            if (UnLockDisableConsistency())
                                            {
                                                result = LockDevice() && result;
                                            }
                                            if (!result)
                                            {
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // An exception sets result false; the following hooks
                                            // are then skipped by their result checks and the
                                            // check after FinalizeUmasFiles ends the loop.
                                            result = false;
                                        }
                                    }
                                    if (result)
                                    {
                                        result = AfterConfigurationTransfer();
                                    }
                                    if (result)
                                    {
                                        result = FinalizeUmasFiles(confId);
                                    }

                                    // A stop request ends the loop with the result unchanged, so
                                    // the remaining configurations are not transferred.
                                    if (!result || HasToStopDataTransfer)
                                    {
                                        break;
                                    }
                                }
                                // Transfer option board parameters from PM to drive option board
                                result &= TransferDriveOptionBoardParameters(OBTransferGroupId);
                            }
                        }
                        finally
                        {
                            // The option board transfer just above runs whenever locking
                            // succeeded, even after a failed configuration, since its result is
                            // ANDed rather than guarded. Here the lock is released only if still
                            // held, and the unlock result is ANDed in.
                            if (DeviceIsLocked)
                            {
                                result &= UnlockDevice();
                            }
                        }
                    }
                }
                else
                {
                    // Only a configuration count that casts to a negative int reaches this branch.
                    result = false;
                }
            }
            return result;
        }

        public static ushort _GetParameterValue(IParameter param)
        {
            IAttribute att = param.GetAttribute("Value");
            // Convert.ToInt32 is followed by a cast to ushort that, in the default unchecked
            // context, keeps the low 16 bits: 70000 becomes 4464 and -1 becomes 65535.
            return (ushort)Convert.ToInt32(att.AsObject());
        }

        public static ushort _GetMBAddress(IParameter param)
        {
            IAttribute att = param.GetAttribute("mbAddress");
            // A parameter without an mbAddress attribute gets address 0 and sorts first;
            // Convert.ToUInt16 throws for values outside 0 to 65535.
            ushort value = 0;
            if (att != null)
            {
                value = Convert.ToUInt16(att.AsObject());
            }
            return value;
        }

        private static int CompareByMBAddress(IParameter param1, IParameter param2)
        {
            ushort param1MBAddress = _GetMBAddress(param1);
            ushort param2MBAddress = _GetMBAddress(param2);
            // Ascending by address; List.Sort is not stable, so parameters with equal addresses
            // may end up in either order.
            return param1MBAddress.CompareTo(param2MBAddress);
        }

        public List<List<IParameter>> CreateBlocksOfParameters(List<IParameter> parameters)
        {
            // Splits parameters into runs of consecutive addresses of at most 61 each, the shape
            // TransferListOfParameters receives. Addresses 10, 11, 12, 20, 21 give [10, 11, 12]
            // and [20, 21]; 130 consecutive addresses give blocks of 61, 61 and 8. An empty list
            // gives no blocks.
            List<List<IParameter>> listOfParametersBlocks = new List<List<IParameter>>();
            List<IParameter> blockOfParameters = null;
            IParameter prevParam = null;
            // As default manage 61 params
            int maxBlockSize = 61;
            
            // The caller's list is sorted in place, so its order changes after the call.
            parameters.Sort(CompareByMBAddress);

            // A duplicate address always starts a new block because it fails the +1 test; the
            // ushort sum is computed as int, so 65535 + 1 is 65536 and never wraps to 0.
            foreach (IParameter param in parameters)
            {
                // Check if we can add the current parameter to the current block.
                if (
                    prevParam == null ||                                // prevParam == null = first iteration
                    _GetMBAddress(param) != _GetMBAddress(prevParam) + 1 || // new parameter's address <> (prev param's address + 1)
                    blockOfParameters.Count >= maxBlockSize             // maximum number of items in a block has been reached
                )
                {
                    // The current block is full. Create a new block.
                    blockOfParameters = new List<IParameter>();
                    // A block is added to the result as soon as it is created and filled
                    // afterwards, so no block is ever empty.
                    listOfParametersBlocks.Add(blockOfParameters);
                }

                // Add the current parameter to the current block.
                blockOfParameters.Add(param);
                prevParam = param;
            }
            
            return listOfParametersBlocks;
        }

        private bool TransferUmasFiles()
        {
            // Returns false without trying anything when the device is not locked. With the lock
            // held, descriptors go in list order and each successful file moves the progress
            // indicator one step. An exception counts as failure, and the first failure stops the
            // loop. An empty list with the lock held returns true.
            bool transferResult = false;
            Trace.WriteLine("I am checking for TransferUmasFiles ");
            if (DeviceIsLocked)
            {
                transferResult = true;

                foreach (UmasFileDescriptor umasFileDescriptor in UmasFileDescriptors)
                {
                    try
                    {
                        bool umasFileTransfertResult = TransferUmasFile(umasFileDescriptor);
                        Trace.WriteLine("Dbg: SC : umasFileDescriptor = " + umasFileDescriptor.FileName + " : umasFileTransfertResult " + umasFileTransfertResult);
                        if (umasFileTransfertResult)
                        {
                            ProgressIndicator.MoveOneStep();
                            Trace.WriteLine("Dbg: SC : CurrentProgress of Upload = " + progressIndicator.CurrentProgression + " total Progression " + progressIndicator.TotalProgression);
                        }
                        transferResult &= umasFileTransfertResult;
                    }
                    catch (Exception)
                    {
                        transferResult = false;
                    }

                    if (!transferResult)
                    {
                        break;
                    }
                }
            }

            return transferResult;
        }
        /// <summary>
        /// This runs only if at least one option board slot reports a name other than "None". It
        /// returns false only when the blocks could not be transferred. The transferGroupID
        /// argument is not used, and OBTransferGroupId is read instead.
        /// </summary>
        protected virtual bool TransferDriveOptionBoardParameters(string transferGroupID)
        {
            bool result = true;
            IAttribute o1ctName, o2ctName;
            GetOptionBoardValue(out o1ctName, out o2ctName);

            // A null slot attribute counts like an empty slot; slot 1 reading None and slot 2 any
            // other name still triggers the transfer.
            if ((o1ctName != null && o1ctName.AsString() != "None") || (o2ctName != null && o2ctName.AsString() != "None"))
            {
                if (Ps2ParametersManager != null)
                {
                    // Transfer the DTM MECA to the option board
                    IModel driveParametersModel = Ps2ParametersManager.GetModel(_DriveParametersModelId);
                    // A missing DeviceParameters model or option board group leaves the result
                    // true without sending anything.
                    if (driveParametersModel != null)
                    {
                        IGroup obTransferGroup = driveParametersModel.GetGroup(OBTransferGroupId);
                        if (obTransferGroup != null)
                        {
                            // The group's parameters must actually be a List<IParameter> for this
                            // cast, and CreateBlocksOfParameters then sorts that same list by
                            // address.
                            List<IParameter> obParameters = (List<IParameter>)obTransferGroup.GetParameters();
                            List<List<IParameter>> blocksOfParameters = CreateBlocksOfParameters(obParameters);
                            result = TransferListOfParameters(blocksOfParameters);
                        }
                    }
                }
            }

            return result;
        }

        protected void GetOptionBoardValue(out IAttribute o1ctNameAtt, out IAttribute o2ctNameAtt)
        {
            o1ctNameAtt = null;
            o2ctNameAtt = null;

            // Each slot name comes from a fixed path in the root device's Topology model; with no
            // root device both outputs stay null, which TransferDriveOptionBoardParameters treats
            // as no option boards.
            if (systemDevice != null)
            {
                o1ctNameAtt = systemDevice.ParametersManager.
                    GetModel("Topology").GetConfiguration("System_Temp").GetSubConfiguration("Drive_Temp").GetSubConfiguration("RsxOB1_Temp").GetParameter("RsxOB1_Identification").
                    GetAttribute("RsxOB1_Name");

                o2ctNameAtt = systemDevice.ParametersManager.
                    GetModel("Topology").GetConfiguration("System_Temp").GetSubConfiguration("Drive_Temp").GetSubConfiguration("RsxOB2_Temp").GetParameter("RsxOB2_Identification").
                   GetAttribute("RsxOB2_Name");
            }
        }


        /// <summary>
        /// Executes the treatments just before the transfer of a configuration.
        /// </summary>
        /// <returns>True if the pre upload points successed.</returns>
        protected virtual bool BeforeConfigurationTransfer()
        {
            // Called once per configuration after the switch and InitializeUmasFiles; false stops
            // the configuration loop before any file of that configuration is sent.
            return true;
        }

        /// <summary>
        /// Executes the treatments just after the transfer of a configuration.
        /// </summary>
        /// <returns>True if the post upload points successed.</returns>
        protected virtual bool AfterConfigurationTransfer()
        {
            // Called after a configuration's files were sent and the lock was restored; false
            // stops the loop before FinalizeUmasFiles.
            return true;
        }

        protected virtual bool PreUploadParameters()
        {
            // Called once after the device lock is taken and before the configuration loop in
            // LaunchOptimizedTransfer.
            return true;
        }

        protected List<UmasFileDescriptor> UmasFileDescriptors
        {
            get
            {
                // The live list owned by this instance is returned, not a copy; it is cleared on
                // each launched run by ResetUmasFiles and filled during the optimized transfer
                // pass.
                return umasFileDescriptors;
            }
        }

        protected void ResetUmasFiles()
        {
            UmasFileDescriptors.Clear();
        }

        protected bool AddUmasFile(UmasFileDescriptor umasFileDescriptor)
        {
            // A null descriptor is rejected with false and not added.
            bool result = false;

            if (umasFileDescriptor != null)
            {
                UmasFileDescriptors.Add(umasFileDescriptor);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Receives the local configuration id before each configuration's file transfer;
        /// FinalizeUmasFiles gets it afterwards. Either returning false stops the configuration
        /// loop.
        /// </summary>
        protected virtual bool InitializeUmasFiles(Ps2ParametersManagerBrick.eConfId Conf)
        {
            return true;
        }

        protected virtual bool FinalizeUmasFiles(Ps2ParametersManagerBrick.eConfId Conf)
        {
            return true;
        }
        #endregion

        #region ProtectionUnlockmanagement
        /// <summary>
        /// Gets or sets CheckProtection state.
        /// </summary>
        protected bool CheckProtection
        {
            get
            {
                // When true, DoExecute calls _ProtectionUnlock after connecting and lets its
                // answer gate the transfer; when false, that step is skipped.
                return checkProtection;
            }
            set
            {
                checkProtection = value;
            }
        }

        #region CheckRights management

        protected int CheckTransferRights(int operationId)
        {
            // Returns _TransferRightsOperationNotManaged (-1) when the rights service does not
            // exist or its answer is null, empty, or not an array, or has a non-int first element.
            // Otherwise the first element is returned, for comparison with the rights constants.
            // operationId is passed through unchanged.
            int transferRights = _TransferRightsOperationNotManaged;
            if (device.SynchronousServiceExists(_CheckTransferRightsServiceId))
            {
                object[] res = device.ExecuteSynchronousDeviceService(
                    _CheckTransferRightsServiceId, new object[] { operationId }) as object[];
                if ((res != null) && (res.Length > _CheckTransferRightsResultResultIndex))
                {
                    if (res[_CheckTransferRightsResultResultIndex] is int)
                    {
                        transferRights = (int)res[_CheckTransferRightsResultResultIndex];
                    }
                }
            }
            return transferRights;
        }

        protected virtual object[] _ProtectionUnlock(DD.SysDev.Architecture.IDeviceBrick device)
        {
            // Element 1 being true makes DoExecute proceed without looking at element 0.
            return new object[] { true, true };
        }

        #endregion

        #region Device relock
        /// <summary>
        /// Protections relock, used by simulation
        /// </summary>
        /// <returns>{success, ?(reopen software)}</returns>
        protected static object[] _ProtectionRelock(DD.SysDev.Architecture.IDeviceBrick device)
        {
            // Without the relock service the answer is {true}; otherwise the service result is
            // cast to object[] and returned as is, so a null service result comes back as null.
            object[] result = new object[] { true };
            if (device.SynchronousServiceExists("ATV71ProtectionRelock"))
            {
                object res = device.ExecuteSynchronousDeviceService(
                    "ATV71ProtectionRelock", (object[])null);
                result = (object[])res;
            }
            return result;
        }
        #endregion  
        #endregion

        #region Motor is running
        protected bool MotorIsRunning()
        {
            // Opens its own connection with read lock state, reads LRS1 and tests bit 2. For
            // 0x0006, 6 & 4 = 4, so the motor is running; 0x0003 gives 0, so it is not. A failed
            // connection or a null read counts as not running.
            bool result = false;

            // Open a READ connection
            ConnectionManagerTool conMgr = new ConnectionManagerTool(ServiceTools, LockStates.Read);
            bool connected = false;
            try
            {
                connected = conMgr.Connect();
                if (connected)
                {
                    object res = ServiceTools.ReadFunction(String.Format(_LRS1ParameterFullPath, kernel.DomainId));
                    if (res != null)
                    {
                        // The read result must be a boxed ushort for this unboxing cast.
                        ushort lrs1Value = (ushort)res;
                        result = ((lrs1Value & _MotorRunningLRS1MaskValue) == _MotorRunningLRS1MaskValue);
                    }
                }
            }
            finally
            {
                // Close connection
                if (connected)
                {
                    // The connection is closed only if it was opened, also when the read throws.
                    conMgr.Disconnect();
                }
            }

            return result;
        }
        #endregion

        #region "!Display Monitoring Tab"
        protected object[] OnlyMonitoringTabDisplay(DD.SysDev.Architecture.IDeviceBrick device)
        {
            object[] res = new object[] { true };
            // ShowTab is called with false for the parameter list, topology and fault tabs on the
            // root device's services manager; the answer is always {true}.
            IDeviceBrick rootDevice = GetRootDevice(device as DD.SysDev.Architecture.DeviceBrick);

            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.ShowTab", "System", "ParametersListTabPage", false);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.ShowTab", "System", "TopologyTabPage", false);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.ShowTab", "System", "FaultTabPage", false);

            return res;
        }
        #endregion

        #region "!This function will also be used by derived class during the STeP process"
        protected IDeviceBrick GetRootDevice(DD.SysDev.Architecture.DeviceBrick _deviceBrick)
        {
            IDeviceBrick rootDevice = _deviceBrick;
            // Climbs ParentDevice links until a device has no parent or is its own parent; a
            // device without a parent is returned itself.
            while (rootDevice.ParentDevice != null && rootDevice.ParentDevice != rootDevice)
            {
                rootDevice = rootDevice.ParentDevice;
            }
            return rootDevice;
        }
        #endregion

        // Private services names
        protected const string _CheckTransferRightsServiceId = "ATV71ProtectionCheckTransferRights";
        private const string _TransferInterruptionDangerScreenGuiId = "TransferInterruptionDangerScreen";

        #region !Log4Net
        public const string _DtmDriveTransfertDebugLoggerId = "Dtm.Drive.Transfert";
        /// <summary>
        /// Every instance obtains its logger under this same name.
        /// </summary>
        private readonly log4net.ILog transfertDebugLogger = log4net.LogManager.GetLogger(_DtmDriveTransfertDebugLoggerId);

        #endregion

        #region FE 4291 Downgraded Compatibility

        /// <summary>
        /// Relative paths in the root device's extra-data parameter manager, read by DowngradedCom,
        /// DowngradedMode and CompatibilityMode.
        /// </summary>
        private const string DOWNGRADEDCOMPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates" +
                "|CFG#CommunicationMode|PRM#DowngradedCom|ATB#value";
        private const string DOWNGRADEDMODEPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates" +
        "|CFG#CommunicationMode|PRM#DowngradedMode|ATB#value";
        private const string COMPATIBILITYMODEPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates" +
        "|CFG#CommunicationMode|PRM#CompatibilityMode|ATB#value";

        /// <summary>
        /// Mode strings to compare with the DowngradedMode and CompatibilityMode results; some
        /// share their text, for example _DRIVE_SUP_MODE and _DRIVE_SUPR_CMPT_MODE are both
        /// DRIVE_SUP.
        /// </summary>
        protected const string _DRIVE_LESS_MODE = "DRIVE_LESS";
        protected const string _DOWNLOAD_ONLY_MODE = "DOWNLOAD_ONLY";
        protected const string _DRIVE_SUP_MODE = "DRIVE_SUP";
        protected const string _NONE_MODE = "NONE";
        protected const string _NUTRAL_CMPT_MODE = "NUTRAL";
        protected const string _DRIVE_SUPR_CMPT_MODE = "DRIVE_SUP";
        protected const string _DRIVE_LESS_CMPT_MODE = "DRIVE_LESS";
        protected const string _DRIVE_INCONST_CMPT_MODE = "DRIVE_INCONSISTENT";
        protected const string _DEVICE_INCONST_CMPT_MODE = "DEVICE_INCONSISTENT";
        protected const string _DEVICE_INCONST_CMPT_MODE_FUSION = "DEVICE_INCONSISTENT_FUSION";
        #endregion
 
        #region !Constants
        protected const uint _FirstConfigurationIndex = 0;
        private const uint _ProgressIndicatorStartValue = 0;

        // Applicative connection states
        private const uint _OffLineStateId = 0;
        /// <summary>
        /// State ids written by ChangeStateTo: Connect sets 2, then 1 on success or 0 on failure;
        /// Disconnect sets 3, then 0 on success. RetreiveConnectionStatus treats 1 as connected.
        /// </summary>
        private const uint _OnLineStateId = 1;
        private const uint _ConnectStateId = 2;
        private const uint _DisconnectStateId = 3;

        protected const ushort _UmasFilePacketSize = 118;
        protected const int _CommunicationRequestTimeOut = 30000; // 30 sec max

        // Umas service Id
        protected const string _UmasDisplayName = "21.0.0.0";
        protected const string _UmasDisplayNameForPM = "21.0.0.0.{0}";

        #region Drive parameters registering process
        /// <summary>
        /// Holds a {0} domain placeholder; joined with the relative path in the static constructor
        /// and filled with the domain id in MotorIsRunning.
        /// </summary>
        private const string _DriveParametersParametersManagerId = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel";
        private const string _DriveParametersModelId = "DeviceParameters";
        private const string _DriveParametersConfigurationId = "RAM";
        private static readonly string _DriveParametersRelativePath;
        private const string _ErrorMsgCanNotGetAFunctionsManagerBrick = "{0}-{1} : can not get a functions manager brick";
        #endregion

        #region Protection
        private const string _LRS1ParameterId = "LRS1";
        private static readonly string _LRS1ParameterFullPath;
        /// <summary>
        /// Bit 2 of LRS1, value 4, tested by MotorIsRunning.
        /// </summary>
        private const ushort _MotorRunningLRS1MaskValue = (1 << 2);

        /// <summary>
        /// Position in the rights service answer that CheckTransferRights reads.
        /// </summary>
        protected const int _CheckTransferRightsResultResultIndex = 0; // first result information

        // GetOperationRights parameters
        protected const int _TransferRightsUploadOperationId = 0;
        protected const int _TransferRightsDownloadOperationId = 1;

        // Check transfer rights returns
        protected const int _TransferRightsOperationNotManaged = -1;
        protected const int _TransferRightsOperationNotAllowed = 0;
        protected const int _TransferRightsOperationAllowed = 1;
        protected const int _TransferRightsOperationAllowedWithPassword = 2;
        #endregion

        private const string _FunctionNameDisplayComplexDialogBox = "DisplayComplexDialogBox";
        /// <summary>
        /// Builds the static paths once; the relative MDL/CFG path must be built before the LRS1
        /// full path, which includes it. The full path keeps the {0} placeholder from the parameter
        /// manager id.
        /// </summary>
        static TransferService()
        {
          // Fill _DriveParametersRelativePath
            _DriveParametersRelativePath = ElementPath._CreatePathFromNodes
                (
                    ElementPath._CreateNode("MDL", TransferService._DriveParametersModelId),
                    ElementPath._CreateNode("CFG", TransferService._DriveParametersConfigurationId)
                );

          // Fill _LRS1ParameterFullPath
            _LRS1ParameterFullPath = ElementPath._CreatePathFromNodes
                (
                    TransferService._DriveParametersParametersManagerId,
                    TransferService._DriveParametersRelativePath,
                    ElementPath._CreateNode("PRM", TransferService._LRS1ParameterId)
                );
        }
        #endregion

        #region !Fields
        private ServiceTools serviceTools;
        private readonly ConfigurationTools configurationTools = new ConfigurationTools();
        /// <summary>
        /// The descriptor list is readonly, so it is never replaced; ResetUmasFiles and AddUmasFile
        /// change its contents in place.
        /// </summary>
        private readonly List<UmasFileDescriptor> umasFileDescriptors = new List<UmasFileDescriptor>();

        private readonly IPs2ParametersManagerPort ps2ParametersManager = null;
        private readonly DD.SysDev.Architecture.IDeviceBrick device = null;
        private string transferGroupId = null; // By default all parameters are transfered
        private string OBtransferGroupId = null; // By default all parameters are transfered

        private string transferProgressTitle = null;

        private bool downgradedMode = false;
        private bool useFdtProgressIndicator = true;

        // progress indicator
        private ProgressIndicator progressIndicator;

        private readonly DeviceBrick systemDevice = null;
        /// <summary>
        /// Set by RetreiveConnectionStatus on each DoExecute and written by ChangeStateTo.
        /// </summary>
        private IAttribute connectedAtt = null;
        private IAttribute isPS3FdtAtt = null;

        private bool checkProtection = true; // by default, it checks protections
        #endregion

        #region !Connection management, need to be implemented by concrete services
        /// <summary>
        /// Checks if all installed connections have been closed.
        /// </summary>
        /// <returns>True if all connections have been closed.</returns>
        protected abstract bool CheckConnectionClosed();
        #endregion

        #region !Device utilisation management, need to be implemented by concrete services
        /// <summary>
        /// Locks the device for operations which require this state.
        /// </summary>
        /// <returns>True if the device has been successfully locked</returns>
        protected abstract bool LockDevice();

        /// <summary>
        /// Unlocks the drive configuration management mechanism.
        /// </summary>
        /// <returns>True if the drive configuration management mechanism has been locked successfully.</returns>
        protected abstract bool LockDisableConsistency();

        /// <summary>
        /// Locks the drive configuration management mechanism.
        /// </summary>
        /// <returns>True if the drive configuration management mechanism has been locked successfully.</returns>
        protected abstract bool UnLockDisableConsistency();
        #endregion

        #region Download/Upload: Need to be implemented by concrete services
        /// <summary>
        /// Receives blocks built by CreateBlocksOfParameters: each inner list is ordered by
        /// address, consecutive, and at most 61 long. In this class only the option board transfer
        /// calls it.
        /// </summary>
        protected abstract bool TransferListOfParameters(List<List<IParameter>> blocks);

        /// <summary>
        /// Called once per descriptor by TransferUmasFiles while the device is locked; an exception
        /// thrown here is caught there as a failure, and true advances the progress indicator one
        /// step.
        /// </summary>
        protected abstract bool TransferUmasFile(UmasFileDescriptor umasFileDescriptor);

        /// <summary>
        /// Transfers a single parameter.
        /// </summary>
        /// <param name="parameter">Parameter to transfer.</param>
        /// <returns>True if parameter's transfert has been successfull.</returns>
        protected abstract bool TransferParameter(IParameter parameter);
        #endregion
    }
}
