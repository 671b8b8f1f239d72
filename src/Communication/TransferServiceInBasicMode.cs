/*
 * Runs a parameter transfer between the local parameter manager and a connected drive, and serves
 * as the base for transfer services whose subclasses do the locking and the device-level sends.
 * DoExecute reads the shared connection status and asks CanLaunchTransfer. It then creates a
 * progress indicator, connects, runs the optional protection unlock and calls LaunchTransfer
 * twice: once to count steps and once to move data. The data pass either sends parameters one at a
 * time through the group tree (downgraded mode) or builds one UMAS file descriptor per subgroup
 * and sends those files per configuration under a device lock. A finally block unlocks,
 * disconnects and checks that connections are closed, and every outcome is folded into the one
 * boolean that is returned.
 */
using ParametersManager.Architecture;
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Windows.Forms;
using ArchitectureLayer.Services;
using System.Globalization;
using ArchitectureLayer;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using System.Collections;

using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using DD.SysDev.Architecture;
using DD.FM.Architecture;
using DD.ProtMgr.Architecture;


using ParametersManager.Valorizations.Parameters;
using System.Collections.Concurrent;
using System.Linq;
using log4net;

using ATV71Dtm.Drive.DeviceServices.Common.Properties;

using Ps2ParametersManager;
using eConfId = Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId;



namespace ATV71Dtm.Drive.DeviceServices.Common.src.Communication
{
    /// <summary>
    /// Subclasses set ServiceTools, TransferGroupId and, for option boards, OBTransferGroupId
    /// before execution. Every ServiceTools-backed member dereferences that field, so it must be
    /// non-null by the time DoExecute runs.
    /// </summary>
    public abstract class TransferServiceInBasicMode : SynchronousService
    {

        /// <summary>
        /// Used only to format the warning written when CheckConnectionClosed reports that
        /// connections are still open.
        /// </summary>
        private const string _FunctionNameDoExecute = "DoExecute";
        /// <summary>
        /// The two format slots receive the concrete runtime type name and the function name.
        /// </summary>
        private const string _ConnectionNotClosed = "{0}-{1} : all connections have not been closed.";

        /// <summary>
        /// Compared against the configuration count in DoExecute. Because both operands are
        /// unsigned, any count passes that comparison.
        /// </summary>
        protected const uint _FirstConfigurationIndex = 0;

        private const uint _ProgressIndicatorStartValue = 0;
        /// <summary>
        /// Used by CreateBlocksOfParameters to size register blocks: 118 / 2 + 2 gives at most 61
        /// parameters per block.
        /// </summary>
        protected const ushort _UmasFilePacketSize = 118;
        protected const int _CommunicationRequestTimeOut = 30000;
        protected const string _UmasDisplayName = "21.0.0.0";
        /// <summary>
        /// The slot is meant to receive a suffix appended to the display name.
        /// </summary>
        protected const string _UmasDisplayNameForPM = "21.0.0.0.{0}";


        // Propriétés sur les paramètres de transfert
        private const string _DriveParametersParametersManagerId = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel";
        /// <summary>
        /// The model name appears in two places: in the cached drive-parameter path and in the
        /// option-board model lookup.
        /// </summary>
        private const string _DriveParametersModelId = "DeviceParameters";
        /// <summary>
        /// Used as the configuration node of the LRS1 path, and also as the value handed to
        /// UpdateRAMParameterValuesToActiveGp.
        /// </summary>
        private const string _DriveParametersConfigurationId = "RAM";

        // LRS1 State for Hardware protection
        private const string _LRS1ParameterId = "LRS1";
        /// <summary>
        /// Only bit 2 of LRS1 is tested. For example, 0x0006 &amp; 0x0004 = 0x0004, so
        /// MotorIsRunning returns true, while 0x0003 &amp; 0x0004 = 0, so it returns false.
        /// </summary>
        private const ushort _MotorRunningLRS1MaskValue = 0x0004;

        /// <summary>
        /// CheckTransferRights calls this service only when the device reports that it exists.
        /// </summary>
        protected const string _CheckTransferRightsServiceId = "ATV71ProtectionCheckTransferRights";

        /// <summary>
        /// Shown by DoExecute after a failed transfer, when the motor is running and more than one
        /// configuration is involved.
        /// </summary>
        private const string _TransferInterruptionDangerScreenGuiId = "TransferInterruptionDangerScreen";

        /// <summary>
        /// The slot takes the kernel domain id in InitializeFuncManager.
        /// </summary>
        private const string FUNCTION_MANAGER_BRICK_PATH = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";

        private const string _PMID_SYSTEMDEVICEMODULE_EXTRADATAPM = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        /// <summary>
        /// Concatenated at compile time, so the {0} domain slot of the model id is still present.
        /// DoExecute fills it in with string.Format before the lookup.
        /// </summary>
        private const string _RefreshStatePath = _PMID_SYSTEMDEVICEMODULE_EXTRADATAPM + "|MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#RefreshFunctionStatus|ATB#value";

        /// <summary>
        /// CheckTransferRights reads the rights code only from this position of the service result
        /// array.
        /// </summary>
        protected const int _CheckTransferRightsResultResultIndex = 0;

        /// <summary>
        /// Operation ids passed to CheckTransferRights, which forwards them unchanged to the rights
        /// service.
        /// </summary>
        protected const int _TransferRightsUploadOperationId = 0;
        protected const int _TransferRightsDownloadOperationId = 1;

        /// <summary>
        /// -1 is what CheckTransferRights returns when the service is absent or its first result is
        /// not an int. The other three codes are the values the service itself returns.
        /// </summary>
        protected const int _TransferRightsOperationNotManaged = -1;
        protected const int _TransferRightsOperationNotAllowed = 0;
        protected const int _TransferRightsOperationAllowed = 1;
        protected const int _TransferRightsOperationAllowedWithPassword = 2;


        // Debug loggers 

        /// <summary>
        /// Debug Logger Identifier.<br />
        /// All information relative to data interchange between the FDT/DD Drive and the server.<br />
        /// </summary>
        public const string _DtmDriveTransfertDebugLoggerId = "Dtm.Drive.Transfert";

        /// <summary>
        /// These three paths are relative to the root device's extra-data parameter manager. They
        /// are read by DowngradedCom, DowngradedMode and CompatibilityMode.
        /// </summary>
        private const string DOWNGRADEDCOMPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedCom|ATB#value";
        private const string DOWNGRADEDMODEPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedMode|ATB#value";
        private const string COMPATIBILITYMODEPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#CompatibilityMode|ATB#value";

        // Ces différents modes doivent être sychro avec ce contenu dans le FindDriveService
        protected const string _DRIVE_LESS_MODE = "DRIVE_LESS";
        /// <summary>
        /// String values of the downgraded-mode attribute that subclasses compare against
        /// DowngradedMode().
        /// </summary>
        protected const string _DOWNLOAD_ONLY_MODE = "DOWNLOAD_ONLY";
        protected const string _DRIVE_SUP_MODE = "DRIVE_SUP";
        protected const string _NONE_MODE = "NONE";

        // constantes de compabilité
        protected const string _NUTRAL_CMPT_MODE = "NUTRAL";
        /// <summary>
        /// Possible values of the compatibility-mode attribute returned by CompatibilityMode().
        /// </summary>
        protected const string _DRIVE_SUPR_CMPT_MODE = "DRIVE_SUP";
        protected const string _DRIVE_LESS_CMPT_MODE = "DRIVE_LESS";
        protected const string _DRIVE_INCONST_CMPT_MODE = "DRIVE_INCONSISTENT";
        protected const string _DEVICE_INCONST_CMPT_MODE = "DEVICE_INCONSISTENT";
        protected const string _DEVICE_INCONST_CMPT_MODE_FUSION = "DEVICE_INCONSISTENT_FUSION";

        /// <summary>
        /// Two format strings for error reporting. Neither is referenced by the methods in this
        /// class.
        /// </summary>
        private const string _ErrorMsgCanNotGetAFunctionsManagerBrick = "{0}-{1} : can not get a functions manager brick";
        private const string _FunctionNameDisplayComplexDialogBox = "DisplayComplexDialogBox";

        #region --------------------- Attributes ---------------------

        /// <summary>
        /// mrCancel has value 0 and is also the fallback result of DisplayModalDialogBox when no
        /// functions manager is found.
        /// </summary>
        public enum ModalResult { mrCancel, mrOk, mrHelp, mrNone, mrError, mrCancelConfirm };

        private ServiceTools serviceTools;
        /// <summary>
        /// Null when the owner device is null or its ParametersManager does not implement
        /// IPs2ParametersManagerPort. Every transfer path checks Ps2ParametersManager before use,
        /// except the configuration-name helpers.
        /// </summary>
        private readonly IPs2ParametersManagerPort ps2ParametersManager;
        private readonly IDeviceBrick device;
        /// <summary>
        /// An empty or null value makes LaunchTransfer return true without sending anything.
        /// </summary>
        private string transferGroupId;
        private string OBtransferGroupId;
        private string transferProgressTitle;
        /// <summary>
        /// Chooses between parameter-by-parameter transfer and UMAS file transfer in
        /// LaunchTransfer. It also changes one flag passed to the progress indicator.
        /// </summary>
        private bool downgradedMode;
        /// <summary>
        /// Recreated at the start of each DoExecute. Until then, TotalProgress, CurrentProgress and
        /// TransferUmasFiles have no indicator to use.
        /// </summary>
        private ServiceTools.ProgressIndicator progressIndicator;
        /// <summary>
        /// SwitchLocalAndRemoteConf uses this as the drive configuration to select when the local
        /// RAM configuration is made active. Subclasses must set it before RAM is switched.
        /// </summary>
        protected eConfId activeLocalOriginalConfigurationBackup;
        /// <summary>
        /// Root of the device tree reached from the owner. The downgraded-mode attributes and the
        /// option-board topology are read from it.
        /// </summary>
        private readonly DeviceBrick systemDevice;
        private static readonly string _DriveParametersRelativePath;
        private static readonly string _LRS1ParameterFullPath;
        /// <summary>
        /// Cached by RetreiveConnectionStatus and written by ChangeStateTo, so the retrieval must
        /// run before any Connect or Disconnect call.
        /// </summary>
        private IAttribute connectedAtt;

        private readonly ConfigurationTools configurationTools = new ConfigurationTools();

        /// <summary>
        /// One descriptor per transfer subgroup. The list is cleared once per DoExecute and then
        /// appended to for every matching model.
        /// </summary>
        private readonly List<ServiceTools.UmasFileDescriptor> umasFileDescriptors = new List<ServiceTools.UmasFileDescriptor>();

        /// <summary>
        /// When true, DoExecute runs _ProtectionUnlock before sending data.
        /// </summary>
        private bool checkProtection = true;

        // Complete Progress in Drive
        private bool useFdtProgressIndicator = true;

        /// <summary>
        /// Debug Logger for Integration Drive-server.
        /// </summary>
        private readonly ILog transfertDebugLogger = LogManager.GetLogger(_DtmDriveTransfertDebugLoggerId);

        /// <summary>
        /// DoExecute only connects and transfers when canLaunchTransfer is true. When it is false,
        /// transferServiceResult is returned as the service result without any connection being
        /// opened.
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

        #endregion 


        #region --------------------- Constructor ---------------------

        /// <summary>
        /// Builds the two shared paths once per type. The LRS1 path keeps the {0} domain slot of
        /// the parameter-manager id, and MotorIsRunning fills it in later.
        /// </summary>
        static TransferServiceInBasicMode()
        {
            // Produces the MDL/CFG path to the RAM configuration of the DeviceParameters model.
            _DriveParametersRelativePath = ElementPath._CreatePathFromNodes(new string[]
            {
                ElementPath._CreateNode("MDL", _DriveParametersModelId),
                ElementPath._CreateNode("CFG", _DriveParametersConfigurationId)
            });

            // Appends the LRS1 parameter node to the manager id and the RAM configuration path.
            _LRS1ParameterFullPath = ElementPath._CreatePathFromNodes(new string[]
            {
                _DriveParametersParametersManagerId,
                _DriveParametersRelativePath,
                ElementPath._CreateNode("PRM", _LRS1ParameterId)
            });
        }

        /// <summary>
        /// With a null owner, the device, root device and parameter manager all stay null.
        /// </summary>
        protected TransferServiceInBasicMode(string serviceId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
            device = serviceOwner;
            if (device != null)
            {
                // The owner must be a DeviceBrick for these casts to succeed. The walk stops at
                // the top of the parent chain.
                systemDevice = (DeviceBrick)GetRootDevice((DeviceBrick)device);
                ps2ParametersManager = device.ParametersManager as IPs2ParametersManagerPort;
            }
        }

        #endregion --------------------- Constructor Functions ---------------------


        #region --------------------- Abstract Functions ---------------------

        /// <summary>
        /// Called in DoExecute's finally block. A false result logs a warning (when warn logging is
        /// enabled) and fails the service result.
        /// </summary>
        protected abstract bool CheckConnectionClosed();

        /// <summary>
        /// Called once before the per-configuration loop and again after consistency checking is
        /// re-enabled. A false result before the loop skips every configuration.
        /// </summary>
        protected abstract bool LockDevice();

        /// <summary>
        /// Called just before the UMAS files are sent. Its return value is not examined.
        /// </summary>
        protected abstract bool LockDisableConsistency();

        /// <summary>
        /// A true result makes LaunchOptimizedTransfer take the device lock again. A false result
        /// leaves the lock state as the subclass left it.
        /// </summary>
        protected abstract bool UnLockDisableConsistency();

        /// <summary>
        /// Receives the address-contiguous blocks built by CreateBlocksOfParameters for the
        /// option-board group.
        /// </summary>
        protected abstract bool TransferListOfParameters(List<List<IParameter>> blocks);

        /// <summary>
        /// Called once per descriptor by TransferUmasFiles. Exceptions thrown here are turned into
        /// a false result.
        /// </summary>
        protected abstract bool TransferUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor);

        /// <summary>
        /// Used only in downgraded mode, once per parameter. A false result stops the walk of the
        /// current group.
        /// </summary>
        protected abstract bool TransferParameter(IParameter parameter);

        #endregion --------------------- Abstract Functions ---------------------


        #region --------------------- Private Properties ---------------------

        protected ILog TransfertDebugLogger
        {
            get
            {
                return transfertDebugLogger;
            }
        }

        /// <summary>
        /// ServiceTools must be defined by subclasses
        /// </summary>
        protected ServiceTools ServiceTools
        {
            // Assigning a tool also hands it this service's parameter manager. A tool assigned
            // before construction finished would miss that, so the setter is the place where the
            // two get linked.
            get
            {
                return serviceTools;
            }
            set
            {
                serviceTools = value;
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
        /// Le mode degradé est utilisé par le FDTDRIVE.FindDevice pour recupérer
        /// les données dans les écritures parallèles.
        /// Ce mode permet aussi de descendre les données dévicepour permettre une communication
        /// avec un device différent. Ce mode là est contrôler par la méthode SetParameterValue
        /// afin de savoir si on doit faire la descente des données.
        /// </summary>
        protected bool DowngradeMode
        {
            // Changing this between DoExecute calls switches both the transfer strategy and the
            // progress indicator setup.
            get { return downgradedMode; }
            set { downgradedMode = value; }
        }
        /// <summary>
        /// The owner device passed to the constructor. It may be null.
        /// </summary>
        protected IDeviceBrick Device
        {
            get { return device; }
        }

        protected string TransferGroupId
        {
            get
            {
                return transferGroupId;
            }
            set
            {
                transferGroupId = value;
            }
        }

        protected string OBTransferGroupId
        {
            get { return OBtransferGroupId; }
            set { OBtransferGroupId = value; }
        }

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

        protected IPs2ParametersManagerPort Ps2ParametersManager
        {
            get
            {
                return ps2ParametersManager;
            }
        }
        #region GESTION MODE DEGRADE

        /// <summary>
        /// Reads the flag from the root device's extra data. The attribute must exist, and
        /// systemDevice must be set, for the cast and call to succeed.
        /// </summary>
        protected bool DowngradedCom()
        {
            IAttribute attrib = (IAttribute)systemDevice.ExtraDataParametersManager.GetElement(DOWNGRADEDCOMPATH);
            return attrib.AsBoolean();
        }

        /// <summary>
        /// Returns the mode string, which is compared against constants such as DOWNLOAD_ONLY or
        /// DRIVE_SUP.
        /// </summary>
        protected string DowngradedMode()
        {
            IAttribute attrib = (IAttribute)systemDevice
                .ExtraDataParametersManager.GetElement(DOWNGRADEDMODEPATH);
            return attrib.AsString();
        }

        /// <summary>
        /// Returns the compatibility mode string, for example NUTRAL or DRIVE_INCONSISTENT, as
        /// stored in the root device's extra data.
        /// </summary>
        protected string CompatibilityMode()
        {
            IAttribute attrib = (IAttribute)systemDevice
                .ExtraDataParametersManager.GetElement(COMPATIBILITYMODEPATH);

            return attrib.AsString();
        }

        #endregion GESTION MODE DEGRADE


        #endregion --------------------- Private Properties ---------------------
        #region --------------------- Private Functions ---------------------

        /// <summary>
        /// Shows the panel through the first functions manager the kernel provides. The first
        /// element of the returned array is treated as a ModalResult code.
        /// </summary>
        protected int DisplayModalDialogBox(string panelId, params object[] userData)
        {
            int result = (int)ModalResult.mrCancel;

            // When no functions manager exists, the mrCancel default (0) is returned without
            // showing anything.
            IList<FunctionsManagerBrick> functionManagers = kernel.ElementsProvider.GetElements<FunctionsManagerBrick>();

            if (functionManagers.Count > 0)
            {
                FunctionsManagerBrick brick = functionManagers[0];
                object[] returnValues = brick.DisplayComplexDialogBox(panelId, userData);
                // The returned array must have at least one element, and that element must be a
                // boxed int.
                result = (int)returnValues[0];
            }

            return result;
        }

        /// <summary>
        /// Returns a one-element array holding the overall success. Every failing step clears it,
        /// and later steps only AND into it, so a false is never turned back into true.
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            // on recupère dans lenviroment si on est en communication
            bool connected = RetreiveConnectionStatus();

            // On a cliqué sur le bouton Upload ou Download du Group PKMDrive          
            uint numberOfConfigurations = 1;

            // Stays false when CanLaunchTransfer allows the transfer but the connection attempt
            // fails.
            bool transferOperationResult = false;

            // A subclass override can refuse the transfer; in that case no connection or progress
            // indicator is created.
            CanLaunchTransferResult transferLaunchResult = CanLaunchTransfer();
            if (transferLaunchResult.canLaunchTransfer)
            {
                if (numberOfConfigurations >= _FirstConfigurationIndex)
                {
                    // Clears descriptors left from a previous execution before LaunchTransfer
                    // appends new ones.
                    ResetUmasFiles();

                    // Recupère l'indicateur de progression pour la gestion de la progression totale
                    // la prog totale est gerer par Fdt, on récupère l'indicateur pour ajouter le nb d'etapes
                    if (!DowngradeMode)
                    {
                        // Outside downgraded mode the fourth argument is true, and in downgraded
                        // mode it is false. All other arguments are identical between the two
                        // branches.
                        progressIndicator = new ServiceTools.ProgressIndicator(Device, TransferGroupId, numberOfConfigurations, true, UseFdtProgressIndicator, TransferProgressTitle);
                    }
                    else
                    {
                        progressIndicator = new ServiceTools.ProgressIndicator(Device, TransferGroupId, numberOfConfigurations, false, UseFdtProgressIndicator, TransferProgressTitle);
                    }
                    // try & finally to handle Cancel and timeout management


                    try
                    {
                        // Communication management
                        bool connectionResult = Connect(connected);
                        // connected was read before connecting. When it is true, Connect and
                        // Disconnect leave the shared status attribute unchanged.
                        if (connectionResult)
                        {
                            // as BeforeConnect succeeded, AfterConnect() must be allways called
                            transferOperationResult = true;
                            // AfterConnect's result replaces the true that was set just before it,
                            // so a failing hook skips both protection and data transfer.
                            transferOperationResult = AfterConnect();
                            if (transferOperationResult)
                            {
                                // Starts as true so that, with CheckProtection off, the transfer
                                // proceeds directly.
                                bool protectResult = true;

                                // L'unlock est ex??cut?? uniquement si SKS Active
                                if (CheckProtection)
                                {
                                    // The result is read by position. A null result fails the
                                    // transfer. Otherwise element 1 being true lets the transfer
                                    // proceed, and when it is false element 0 decides both the
                                    // outcome and whether data is sent.
                                    object[] unlockResult = _ProtectionUnlock(device);

                                    // A null result sets the flag false, so the indexing below is
                                    // never reached for a null array.
                                    if (unlockResult == null)
                                    {
                                        transferOperationResult = false;
                                    }

                                    protectResult = transferOperationResult;

                                    // on v??rifie si on ne doit pas arreter la proc??dure si d??verrouillage KO
                                    if (transferOperationResult)
                                    {
                                        // Example: { false, true } proceeds with the transfer. {
                                        // true, false } also proceeds. { false, false } stops here
                                        // with a false result.
                                        if ((bool)unlockResult[1])
                                        {
                                            protectResult = true;
                                        }
                                        else
                                        {
                                            transferOperationResult = (bool)unlockResult[0];
                                            if (transferOperationResult)
                                            {
                                                protectResult = true;
                                            }
                                            else
                                            {
                                                protectResult = false;
                                            }
                                        }
                                    }
                                }

                                if (protectResult)
                                {
                                    // Parameters transfer
                                    bool transferParametersResult = true;
                                    // First pass: counts steps into the progress indicator. In
                                    // optimized mode this pass does nothing and returns true.
                                    transferParametersResult = LaunchTransfer(true);

                                    transferOperationResult = transferOperationResult && transferParametersResult;

                                    // Second pass: sends the data. It runs even if the counting
                                    // pass failed, and each pass is ANDed into the result.
                                    transferParametersResult = LaunchTransfer(false);

                                    transferOperationResult = transferOperationResult && transferParametersResult;

                                }
                            }
                            // Runs whenever the connection succeeded, even after an earlier
                            // failure, so subclasses get a chance to clean up before
                            // disconnecting.
                            bool noErrorBeforeDisconnect = BeforeDisconnect();
                            transferOperationResult = transferOperationResult && noErrorBeforeDisconnect;
                            // The danger screen is considered only after a failed transfer with
                            // communication still up. MotorIsRunning opens its own read connection
                            // to check LRS1.
                            if (!transferOperationResult && !serviceTools.CheckCommunicationLoss() && MotorIsRunning())
                            {
                                // GetNbConf uses GetConfMode, which is MonoConf unless a subclass
                                // overrides it.
                                uint nbConf = GetNbConf();
                                // The domain id fills the {0} slot of the refresh-state path. The
                                // attribute must exist, because its string value is read without a
                                // null check.
                                IAttribute refreshStateAttribut = ElementPath.GetExistingAttribute(string.Format(_RefreshStatePath, kernel.DomainId), kernel);

                                // si le transfert est en interruption !!!!   (il reste au moins une conf au descente)
                                if (
                                        nbConf > 1
                                        &&

                                        !refreshStateAttribut.AsString().Equals("EXECUTE_INPROGRESS")
                                   )
                                {
                                    // The brick is resolved by the domain-specific function-module
                                    // path and is used without a null check.
                                    FunctionsManagerBrick functionsManagerBrick = this.InitializeFuncManager();

                                    functionsManagerBrick.DisplayComplexDialogBoxNoBorder(
                                            _TransferInterruptionDangerScreenGuiId);
                                }

                            }
                        }
                        else
                        {
                            // A failed connection only raises a warning notification when the
                            // failure is due to lost communication. Otherwise the false result is
                            // returned silently.
                            if (serviceTools.CheckCommunicationLoss())
                            {
                                kernel.ServicesManager.NotifyError(ErrorLevel.Warning, Resource.UPLOAD_FAILED);
                            }
                        }

                    }
                    finally
                    {

                        // The finally block runs even if an exception escapes the transfer, so a
                        // device lock or open connection taken above is released on every path.
                        if (DeviceIsLocked)
                        {
                            bool unlockResult = UnlockDevice();
                            transferOperationResult = transferOperationResult && unlockResult;
                        }

                        // Disconnect receives the same synchronisation flag as Connect, so the
                        // status attribute is only changed when this service changed it on
                        // connect.
                        if (IsConnected)
                        {
                            bool disconnectResult = Disconnect(connected);
                            transferOperationResult = transferOperationResult && disconnectResult;
                        }

                        // Checked after unlocking and disconnecting so the subclass can see
                        // whether any connection is still open.
                        bool connectionStatusResult = CheckConnectionClosed();
                        if (!connectionStatusResult && TransfertDebugLogger.IsWarnEnabled)
                        {
                            TransfertDebugLogger.Warn(string.Format(CultureInfo.InvariantCulture, _ConnectionNotClosed, GetType().FullName, _FunctionNameDoExecute));
                        }


                        transferOperationResult = transferOperationResult
                                                  &&
                                                  connectionStatusResult;
                    }
                }
            }
            else
            {
                // The transfer was refused, so the override's chosen service result is returned
                // unchanged.
                transferOperationResult = transferLaunchResult.transferServiceResult;
            }
            return new object[] { transferOperationResult };
        }

        /// <summary>
        /// Looks the brick up by its domain path rather than taking the first available one, which
        /// is what DisplayModalDialogBox does.
        /// </summary>
        private FunctionsManagerBrick InitializeFuncManager()
        {
            return this.kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(FUNCTION_MANAGER_BRICK_PATH, kernel.DomainId));
        }

        /// <summary>
        /// Writes the connection status on behalf of this service. It depends on connectedAtt
        /// having been set by RetreiveConnectionStatus.
        /// </summary>
        private void ChangeStateTo(uint newState)
        {
            connectedAtt.ChangeFrom(this, newState);
        }

        /// <summary>
        /// Subclasses override this for multi-configuration drives. The mode feeds GetNbConf and
        /// therefore the interruption check in DoExecute.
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

        /// <summary>
        /// By default only the drive's currently active configuration, converted to its local id,
        /// is transferred. Subclasses can return several, and the loop in LaunchOptimizedTransfer
        /// then runs once per entry.
        /// </summary>
        protected virtual IList<eConfId> GetConfigurationsToTransfer()
        {
            List<eConfId> retVal = new List<eConfId>();
            ConfigurationTools.ConfigurationId activeConf = GetRemoteActiveConf();
            eConfId activeConfId = ConfigurationTools._ConvertDriveToPmConfiguration(activeConf);
            retVal.Add(activeConfId);
            return retVal;

        }


        /// <summary>
        /// Makes the given configuration active locally first, and only on success selects the
        /// matching configuration on the drive.
        /// </summary>
        protected bool SwitchLocalAndRemoteConf(eConfId configurationId)
        {
            bool result = false;

            if (Ps2ParametersManager != null)
            {
                result = Ps2ParametersManager.SetActiveConfiguration(configurationId);
                if (result)
                {
                    // The drive has no RAM configuration to select, so the saved original local
                    // configuration is used for the remote switch. If that backup is also RAM,
                    // SwitchRemoteConf returns false.
                    if (configurationId == eConfId.RAM)
                    {
                        configurationId = activeLocalOriginalConfigurationBackup;
                    }
                    // The return value reflects the remote switch only. A local switch that
                    // succeeded stays in effect even if the remote one fails.
                    result = SwitchRemoteConf(ConfigurationTools._ConvertPmToDriveConfiguration(configurationId));
                }
            }

            return result;
        }

        protected eConfId GetLocalActiveConf()
        {
            return this.Ps2ParametersManager.GetActiveConfiguration();
        }

        /// <summary>
        /// Compares the drive's and the local active configuration through their names. Any value
        /// other than Conf0, Conf1 or Conf2 keeps the default name Conf0, so for example a remote
        /// value outside those three and a local Conf0 compare as equal.
        /// </summary>
        public bool ActiveConfigurationsOfDriveAndGpInSync()
        {
            bool result = false;
            ConfigurationTools.ConfigurationId remoteActiveConf = GetRemoteActiveConf();
            eConfId localActiveConf = GetLocalActiveConf();

            // Both names default to Conf0, so unmapped enum values fall back to it.
            string remoteActiveConfName = "Conf0";
            string localActiveConfName = "Conf0";

            switch (remoteActiveConf)
            {
                case ConfigurationTools.ConfigurationId.Conf0:
                    remoteActiveConfName = "Conf0";
                    break;
                case ConfigurationTools.ConfigurationId.Conf1:
                    remoteActiveConfName = "Conf1";
                    break;
                case ConfigurationTools.ConfigurationId.Conf2:
                    remoteActiveConfName = "Conf2";
                    break;

            }

            switch (localActiveConf)
            {
                case eConfId.Conf0:
                    localActiveConfName = "Conf0";
                    break;
                case eConfId.Conf1:
                    localActiveConfName = "Conf1";
                    break;
                case eConfId.Conf2:
                    localActiveConfName = "Conf2";
                    break;
            }



            if (remoteActiveConfName == localActiveConfName)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Reads the drive's active configuration, then hands a configuration name to the parameter
        /// manager.
        /// </summary>
        public void UpdateRAMParameterValuesToDriveActiveConfGp()
        {
            ConfigurationTools.ConfigurationId remoteActiveConf = GetRemoteActiveConf();
            string remoteActiveConfName = "Conf0";
            // Conf0, Conf1 and Conf2 all map to the RAM configuration id. Only a value outside
            // these three keeps the Conf0 default.
            switch (remoteActiveConf)
            {
                case ConfigurationTools.ConfigurationId.Conf0:
                    remoteActiveConfName = _DriveParametersConfigurationId;
                    break;
                case ConfigurationTools.ConfigurationId.Conf1:
                    remoteActiveConfName = _DriveParametersConfigurationId;
                    break;
                case ConfigurationTools.ConfigurationId.Conf2:
                    remoteActiveConfName = _DriveParametersConfigurationId;
                    break;

            }
            // Uses the property rather than the field. Either way the manager must be non-null
            // here, because there is no check.
            Ps2ParametersManager.UpdateRAMParameterValuesToActiveGp(remoteActiveConfName);
        }

        /// <summary>
        /// Delegates to the parameter manager without a null check.
        /// </summary>
        public void UpdateActiveConfGpToRAM()
        {
             ps2ParametersManager.UpdateOperateSettingsRAMParameter();
        }

        /// <summary>
        /// Returns false without contacting the drive when asked for RAM. Otherwise the result of
        /// the remote switch is returned.
        /// </summary>
        protected bool SwitchRemoteConf(ConfigurationTools.ConfigurationId newConf)
        {
            bool result = false;
            if (newConf != ConfigurationTools.ConfigurationId.RAM)
            {
                result = ServiceTools.SwitchRemoteConfiguration(newConf);
            }
            return result;
        }

        /// <summary>
        /// The active drive configuration is determined from both the service tools and the local
        /// parameter manager.
        /// </summary>
        protected ConfigurationTools.ConfigurationId GetRemoteActiveConf()
        {
            return ConfigurationTools._GetDriveActiveConfiguration(ServiceTools, ps2ParametersManager);
        }

        /// <summary>
        /// Exposed from ServiceTools so subclasses can override where the protocol manager comes
        /// from.
        /// </summary>
        protected virtual IProtocolsManagerPort ProtocolsManager
        {
            get
            {
                return ServiceTools.ProtocolsManager;
            }
        }

        /// <summary>
        /// Returns true only when the shared ConnexionStatus attribute holds 1. It also caches that
        /// attribute for ChangeStateTo, so it must run first in DoExecute.
        /// </summary>
        private bool RetreiveConnectionStatus()
        {
            /* Ask the id from the device function block*/
            bool status = false;
            // Builds the id of the root extra-data parameter manager for the current kernel
            // domain.
            string id = kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            string connexionStatusAttributePath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#ConnexionStatus|ATB#value";

            ParametersManagerBrick retreiveConnectionStatusPrametersmanager = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(id);

            connectedAtt = (IAttribute)retreiveConnectionStatusPrametersmanager.GetElement(connexionStatusAttributePath);

            // A null value counts as not connected.
            object attribResult = connectedAtt.AsObject();
            if (attribResult != null)
            {
                // The boxed value must be a uint for the unboxing cast to succeed. The values 0, 2
                // and 3 all read as not connected.
                status = ((uint)attribResult) == 1;
            }
            ;
            return status;
        }


        protected virtual bool Connect(bool transferDuringSynchroMode)
        {
            bool result = true;

            // In synchronisation mode the shared connection status attribute is left untouched;
            // otherwise it moves to 2 while connecting, then to 1 once connected or back to 0.
            if (transferDuringSynchroMode == false)
            {
                // The status is set before connecting so others can see a connection in progress.
                ChangeStateTo(2);
            }

            // The result of the tool's connect is what this method returns, whatever the mode.
            result = serviceTools.Connect();

            if (transferDuringSynchroMode == false)
            {
                ChangeStateTo(result ? 1u : 0u);
            }

            return result;
        }

        /// <summary>
        /// Mirrors Connect. The status goes to 3 while disconnecting and to 0 only when the tool
        /// reports success, so a failed disconnect leaves it at 3.
        /// </summary>
        protected virtual bool Disconnect(bool transferDuringSynchroMode)
        {
            bool result = true;

            if (transferDuringSynchroMode == false)
            {
                ChangeStateTo(3);
            }

            // The tool's result becomes the method's result and is ANDed into the overall result
            // by DoExecute.
            result = serviceTools.Disconnect();
            if (result
                && transferDuringSynchroMode == false)
            {
                ChangeStateTo(0);
            }

            return result;
        }

        protected virtual string ConnectionId
        {
            get
            {
                return serviceTools.ConnectionId;
            }
        }

        protected virtual bool IsConnected
        {

            get
            {
                return serviceTools.IsConnected;
            }
        }

        protected virtual bool UnlockDevice()
        {
            return serviceTools.UnlockDevice();
        }

        /// <summary>
        /// Both DoExecute's finally block and LaunchOptimizedTransfer check this before calling
        /// UnlockDevice, so an unlock is only attempted while a lock is held.
        /// </summary>
        protected virtual bool DeviceIsLocked
        {
            get
            {
                return serviceTools.DeviceIsLocked;
            }
        }

        protected virtual object UntypedLockId
        {
            get
            {
                return serviceTools.UntypedLockId;
            }
        }

        /// <summary>
        /// Hook that runs after a successful connect. Returning false skips protection and data
        /// transfer, but BeforeDisconnect and cleanup still run.
        /// </summary>
        protected virtual bool AfterConnect()
        {
            return true;
        }

        /// <summary>
        /// Hook that runs before disconnecting whenever the connection succeeded. Its result is
        /// ANDed into the service result.
        /// </summary>
        protected virtual bool BeforeDisconnect()
        {
            return true;
        }

        protected virtual bool HasCommunicationFailure
        {
            get
            {
                return serviceTools.HasGlobalCommunicationLoss;
            }
        }

        /// <summary>
        /// Polled between groups, parameters and configurations so that a stop request ends the
        /// transfer at the next check.
        /// </summary>
        protected virtual bool HasToStopDataTransfer
        {
            get
            {
                return serviceTools.HasToStopDataTransfer;
            }
        }

        /// <summary>
        /// Passed to the progress indicator at its creation, so a change only takes effect on the
        /// next DoExecute.
        /// </summary>
        protected bool UseFdtProgressIndicator
        {
            get
            {
                return useFdtProgressIndicator;
            }
            set
            {
                useFdtProgressIndicator = value;
            }
        }

        protected ServiceTools.ProgressIndicator ProgressIndicator
        {
            get
            {
                return progressIndicator;
            }
        }

        /// <summary>
        /// Reads and writes the indicator created in DoExecute. Using it before then dereferences a
        /// null indicator.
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

        /// <summary>
        /// The default allows the transfer. Overrides return false as the first value to skip it,
        /// with the second value becoming the service result.
        /// </summary>
        protected virtual CanLaunchTransferResult CanLaunchTransfer()
        {
            return new CanLaunchTransferResult(true, true); 
        }

        /// <summary>
        /// Applies the transfer group to every model of the local parameter manager that contains
        /// it, and stops at the first failure or stop request. It returns true when nothing
        /// matches, when the group id is empty, or when no manager is set.
        /// </summary>
        bool LaunchTransfer(bool computeTotalProgression)
        {
            bool result = true;
            if (!HasToStopDataTransfer)
            {
                bool transferGroupIdIsCorrect = (!String.IsNullOrEmpty(TransferGroupId));

                if (transferGroupIdIsCorrect && Ps2ParametersManager != null)
                {

                    IList<IModel> models = Ps2ParametersManager.GetModels();

                    foreach (IModel model in models)
                    {
                        // A model without the group is skipped; only the failure and stop checks
                        // below still run for it.
                        IGroup transferGroup = model.GetGroup(TransferGroupId);

                        if (transferGroup != null)
                        {
                            // The mode is read once per matching model, so one pass uses a single
                            // strategy unless the flag changes mid-loop.
                            if (DowngradeMode)
                            {
                                bool parameterResult = LaunchDowngradedTransfer(transferGroup, computeTotalProgression);
                                result = result && parameterResult;
                            }
                            else
                            {
                                bool parameterResult = LaunchOptimizedTransfer(transferGroup, computeTotalProgression);
                                result = result && parameterResult;
                            }
                        }
                        // Checked for every model, whether or not it had the group.
                        if (!result || HasToStopDataTransfer)
                        {
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Walks the group tree depth-first. In the counting pass it adds one total step per
        /// parameter. In the data pass it sends each parameter and moves progress one step per
        /// success.
        /// </summary>
        bool LaunchDowngradedTransfer(IGroup transferGroup, bool computeTotalProgression)
        {

            bool result = true;

            // A stop request set before entry returns true without visiting this group or its
            // subgroups.
            if (!HasToStopDataTransfer)
            {
                // Get parameters Data
                foreach (IParameter currentParam in transferGroup.GetParameters())
                {

                    // Example: a group with 3 parameters and a subgroup with 2 raises
                    // TotalProgress by 5 in the counting pass.
                    if (computeTotalProgression)
                    {
                        TotalProgress = TotalProgress + 1;
                    }
                    else
                    {
                        // A failed parameter does not advance progress, and the loop ends right
                        // after it.
                        bool parameterResult = TransferParameter(currentParam);
                        if (parameterResult)
                        {
                            CurrentProgress = CurrentProgress + 1;
                        }
                        result = result && parameterResult;
                    }

                    // A stop request ends the parameter loop with result still true, and the
                    // subgroups are then visited. Each of them returns true immediately because of
                    // the check at entry.
                    if (!result || HasToStopDataTransfer)
                    {
                        break;
                    }
                }
                // Subgroups are only visited when every parameter of this group succeeded.
                if (result)
                {
                    foreach (IGroup subgroup in transferGroup.GetSubgroups())
                    {
                        bool parameterResult = LaunchDowngradedTransfer(subgroup, computeTotalProgression);
                        result = result && parameterResult;

                        if (!result)
                        {
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Does nothing in the counting pass. In the data pass it appends one UMAS descriptor per
        /// direct subgroup, locks the device and, for each configuration to transfer, switches,
        /// prepares, sends and finalizes the files. It then sends option-board parameters and
        /// releases the lock.
        /// </summary>
        bool LaunchOptimizedTransfer(IGroup transferGroup, bool computeTotalProgression)
        {

            bool result = true;

            // loopIndex is 1 and never changes, so the branch below is always taken.
            int loopIndex = 1;


            if (!HasToStopDataTransfer)
            {
                if (loopIndex >= 0)
                {
                    if (!computeTotalProgression)
                    {
                        // Build the Umas Files
                        foreach (IGroup subGroup in transferGroup.GetSubgroups())
                        {
                            // Only direct subgroups become files; deeper nesting is left to the
                            // descriptor factory. A null descriptor fails AddUmasFile and stops
                            // descriptor building.
                            ServiceTools.UmasFileDescriptor umasFileDescriptor = ServiceTools.UmasFileDescriptor._CreateUmasFileDescriptor(subGroup);
                            bool groupResult = AddUmasFile(umasFileDescriptor);

                            result = result && groupResult;

                            if (!result)
                            {
                                break;
                            }
                        }

                        if (result)
                        {
                            // Taken only when every descriptor was added. A failed lock skips the
                            // whole configuration loop and the option-board transfer.
                            result = LockDevice();
                        }

                        {
                            if (result)
                            {
                                // The results of these two hooks are not used, so a failure in
                                // either one does not stop the transfer.
                                PreUploadParameters();

                                UploadFaultHistory();

                                // Each configuration reuses the same descriptor list. Only the
                                // per-configuration hooks can change what is sent.
                                IList<eConfId> configurationsToTransfer = GetConfigurationsToTransfer();

                                foreach (eConfId Conf in configurationsToTransfer)
                                {
                                    // A failed switch skips the remaining steps for this
                                    // configuration, and the check at the end of the loop then
                                    // ends the loop.
                                    result = SwitchLocalAndRemoteConf(Conf);

                                    if (result)
                                    {
                                        result = InitializeUmasFiles(Conf);
                                    }
                                    if (result)
                                    {
                                        result = BeforeConfigurationTransfer();
                                    }
                                    if (result)
                                    {
                                        try
                                        {
                                            // Consistency checking is disabled only around the
                                            // file transfer. If re-enabling it succeeds, the
                                            // device lock is taken again; a failed file transfer
                                            // or a failed relock fails the transfer.
                                            LockDisableConsistency();
                                            // Replaces result, which was already true at this
                                            // point, with the outcome of sending all descriptors.
                                            result = TransferUmasFiles();
                                            // Re-locking only happens when consistency was
                                            // re-enabled; a failed relock makes the result false
                                            // even after a successful file transfer.
                                            if (UnLockDisableConsistency())
                                            {
                                                result = LockDevice() && result;
                                            }
                                            // Breaking here skips AfterConfigurationTransfer and
                                            // FinalizeUmasFiles for the failed configuration.
                                            if (!result)
                                            {
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // An exception is caught here. Control then continues
                                            // to the end-of-loop check, which breaks because
                                            // result is false.
                                            result = false;
                                        }
                                    }

                                    if (result)
                                    {
                                        result = AfterConfigurationTransfer();
                                    }

                                    if (result)
                                    {
                                        // Finalizing happens only after AfterConfigurationTransfer
                                        // succeeds, and a false result ends the loop.
                                        result = FinalizeUmasFiles(Conf);
                                    }

                                    if (!result || HasToStopDataTransfer)
                                    {
                                        break;
                                    }
                                }

                                // Option-board parameters are sent after all configurations, even
                                // if one failed, and a failure fails the transfer.
                                result &= TransferDriveOptionBoardParameters(OBTransferGroupId);
                            }
                            // The lock taken before the loop is released here, and a failed unlock
                            // fails the transfer. DoExecute's finally block checks the lock state
                            // again.
                            if (DeviceIsLocked)
                            {
                                bool unlockResult = UnlockDevice();
                                result = result && unlockResult;
                            }
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            return result;

        }

        #region Data Transfer

        /// <summary>
        /// Reads the Value attribute and narrows it to 16 bits through an int conversion. The
        /// attribute must exist, since there is no null check.
        /// </summary>
        public static ushort _GetParameterValue(IParameter param)
        {
            IAttribute _paramAtt;
            _paramAtt = param.GetAttribute("Value");

            return (ushort)Convert.ToInt32(_paramAtt.AsObject());
        }


        /// <summary>
        /// Returns the parameter's Modbus address, or 0 when it has no mbAddress attribute.
        /// Parameters without an address therefore sort first and share address 0.
        /// </summary>
        public static ushort _GetMBAddress(IParameter param)
        {
            IAttribute _paramAtt;
            _paramAtt = param.GetAttribute("mbAddress");

            ushort returnValue = 0;

            if (_paramAtt != null)
            {
                returnValue = Convert.ToUInt16(_paramAtt.AsObject());
            }

            return returnValue;
        }

        /// <summary>
        /// Comparison used to sort parameters by ascending address before blocking.
        /// </summary>
        private static int CompareByMBAddress(IParameter param1, IParameter param2)
        {
            UInt16 add1 = _GetMBAddress(param1);
            UInt16 add2 = _GetMBAddress(param2);


            return add1.CompareTo(add2);
        }

        /// <summary>
        /// Splits parameters into runs of consecutive Modbus addresses of at most 61 parameters
        /// each. Example: addresses 12, 10, 11, 20 sort to 10, 11, 12, 20 and give blocks [10, 11,
        /// 12] and [20]; 130 consecutive addresses give blocks of 61, 61 and 8.
        /// </summary>
        public List<List<IParameter>> CreateBlocksOfParameters(List<IParameter> parameters)
        {

            List<List<IParameter>> retVal = new List<List<IParameter>>();

            List<IParameter> currentBlock = null;

            IParameter previousParam = null;

            // 118 / 2 is 59 in integer division, plus 2 gives 61.
            int maxBlockSize = _UmasFilePacketSize / 2 + 2;

            // Sorts the caller's list in place, so the caller sees the new order. An empty list
            // yields no blocks.
            parameters.Sort(CompareByMBAddress);

            foreach (IParameter currentParam in parameters)
            {

                // si le bloc courant est incomplet et que le paramètre courant est dans le même bloc
                // on ajoute le paramètre courant au bloc courant
                // sinon, on crée un nouveau bloc
                if (previousParam == null || (_GetMBAddress(currentParam) != (_GetMBAddress(previousParam) + 1)) || currentBlock.Count >= maxBlockSize)
                {
                    // A new block starts for the first parameter, after any address gap or
                    // repeated address, or when the current block is full. The +1 comparison is
                    // done in int, so 65535 followed by 0 is not treated as consecutive.
                    currentBlock = new List<IParameter>();
                    retVal.Add(currentBlock);
                }


                currentBlock.Add(currentParam);

                previousParam = currentParam;

            }

            return retVal;
        }

        /// <summary>
        /// Returns false without sending anything unless the device is locked. Descriptors are sent
        /// in list order, stopping at the first failure or exception, and with the lock held an
        /// empty list gives true.
        /// </summary>
        private bool TransferUmasFiles()
        {
            bool transferOperationResult = false;
            if (DeviceIsLocked)
            {
                transferOperationResult = true;

                foreach (ServiceTools.UmasFileDescriptor umasFileDescriptor in UmasFileDescriptors)
                {
                    try
                    {
                        bool fileResult = TransferUmasFile(umasFileDescriptor);
                        if (fileResult)
                        {
                            // Progress moves one step only per file that was sent successfully.
                            progressIndicator.MoveOneStep();
                        }
                        transferOperationResult = transferOperationResult && fileResult;
                    }
                    catch (Exception)
                    {
                        // An exception from the subclass counts as a failure for this file, and
                        // the loop ends right after it.
                        transferOperationResult = false;
                    }

                    if (!transferOperationResult)
                    {
                        break;
                    }
                }
            }
            return transferOperationResult;
        }

        /// <summary>
        /// Sends the option-board group only when at least one option slot reports a name other
        /// than None. Parameters are sent as address-contiguous blocks. True is returned when
        /// nothing applies.
        /// </summary>
        protected virtual bool TransferDriveOptionBoardParameters(string transferGroupID)
        {
            bool result = true;

            IAttribute Option1CtNameAtt;
            IAttribute Option2CtNameAtt;
            GetOptionBoardValue(out Option1CtNameAtt, out Option2CtNameAtt);

            // Each slot counts as populated only if its name attribute exists and its value is not
            // None. Either populated slot is enough to send the group.
            if ((Option1CtNameAtt != null && Option1CtNameAtt.AsString() != "None") || (Option2CtNameAtt != null && Option2CtNameAtt.AsString() != "None"))
            {

                if (Ps2ParametersManager != null)
                {

                    IModel model = Ps2ParametersManager.GetModel(_DriveParametersModelId);

                    if (model != null)
                    {

                        IGroup transferGroup = model.GetGroup(OBTransferGroupId);


                        if (transferGroup != null)
                        {

                            // The group's parameter collection must be a List<IParameter> for this
                            // cast to succeed. CreateBlocksOfParameters then sorts that list by
                            // address.
                            List<IParameter> moduleParameters = (List<IParameter>)transferGroup.GetParameters();

                            // The blocks let the subclass send each contiguous address range as
                            // one request.
                            List<List<IParameter>> outputBlocs = CreateBlocksOfParameters(moduleParameters);

                            result = TransferListOfParameters(outputBlocs);

                        }


                    }
                }
            }
            return result;

        }

        /// <summary>
        /// Reads the name attributes of option slots 1 and 2 from the root device's Topology model.
        /// Both outputs stay null when there is no root device.
        /// </summary>
        protected void GetOptionBoardValue(out IAttribute o1ctNameAtt, out IAttribute o2ctNameAtt)
        {
            o1ctNameAtt = null;
            o2ctNameAtt = null;

            // The lookup chain navigates System_Temp, Drive_Temp and the slot sub-configuration,
            // with no intermediate null checks.
            if (systemDevice != null)
            {
                o1ctNameAtt = systemDevice.
                    ParametersManager.GetModel("Topology").GetConfiguration("System_Temp")
                      .GetSubConfiguration("Drive_Temp").GetSubConfiguration("RsxOB1_Temp")
                      .GetParameter("RsxOB1_Identification").GetAttribute("RsxOB1_Name");

                o2ctNameAtt = systemDevice.
                    ParametersManager.GetModel("Topology").GetConfiguration("System_Temp")
                      .GetSubConfiguration("Drive_Temp").GetSubConfiguration("RsxOB2_Temp")
                      .GetParameter("RsxOB2_Identification").GetAttribute("RsxOB2_Name");
            }
        }

        /// <summary>
        /// Per-configuration hooks around the file transfer. A false result from either one ends
        /// the configuration loop.
        /// </summary>
        protected virtual bool BeforeConfigurationTransfer()
        {
            return true;
        }

        protected virtual bool AfterConfigurationTransfer()
        {
            return true;
        }

        /// <summary>
        /// Called once before the configuration loop. Its result is not used by
        /// LaunchOptimizedTransfer.
        /// </summary>
        protected virtual bool PreUploadParameters()
        {
            return true;
        }

        protected List<ServiceTools.UmasFileDescriptor> UmasFileDescriptors
        {
            get
            {
                return umasFileDescriptors;
            }
        }

        /// <summary>
        /// Must run before descriptors are added, or files from the previous execution would be
        /// sent again.
        /// </summary>
        protected void ResetUmasFiles()
        {
            UmasFileDescriptors.Clear();
        }

        /// <summary>
        /// A null descriptor is refused and reported as false, and the list is left unchanged.
        /// </summary>
        protected bool AddUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor)
        {
            bool result = false;
            if (umasFileDescriptor != null)
            {
                UmasFileDescriptors.Add(umasFileDescriptor);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Per-configuration hooks that let subclasses prepare or complete the shared descriptors
        /// for the configuration being sent.
        /// </summary>
        protected virtual bool InitializeUmasFiles(eConfId Conf)
        {
            return true;
        }

        protected virtual bool FinalizeUmasFiles(eConfId Conf)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Controls whether DoExecute calls _ProtectionUnlock. The default is true.
        /// </summary>
        protected bool CheckProtection
        {
            get
            {
                return checkProtection;
            }
            set
            {
                checkProtection = value;
            }
        }

        /// <summary>
        /// Returns the rights code from the protection service for the given operation id. The
        /// fallback is -1 when the service does not exist or its first result is missing or not an
        /// int.
        /// </summary>
        protected int CheckTransferRights(int operationId)
        {
            // first we manage the transfer rights
            int transferRights = _TransferRightsOperationNotManaged;

            if (device.SynchronousServiceExists(_CheckTransferRightsServiceId))
            {

                object[] checkTransferRightsResult = device.ExecuteSynchronousDeviceService(_CheckTransferRightsServiceId, new object[] { operationId });

                // The length check ensures index 0 exists before the type test.
                if (checkTransferRightsResult != null && checkTransferRightsResult.Length > _CheckTransferRightsResultResultIndex)
                {
                    if (checkTransferRightsResult[_CheckTransferRightsResultResultIndex] is int)
                    {
                        transferRights = (int)checkTransferRightsResult[_CheckTransferRightsResultResultIndex];
                    }
                }
            }
            return transferRights;
        }

        /// <summary>
        /// The default reports success in both positions, so DoExecute proceeds with the transfer.
        /// Overrides define what each position means through the rules applied in DoExecute.
        /// </summary>
        protected virtual object[] _ProtectionUnlock(IDeviceBrick device)
        {
            return new object[2] { true, true };
        }

        /// <summary>
        /// Called once per optimized transfer after the device lock is taken. Its result is not
        /// used.
        /// </summary>
        protected virtual bool UploadFaultHistory()
        {
            return true;
        }

        /// <summary>
        /// Returns { true } when the relock service is absent. Otherwise it returns the service's
        /// result cast to an object array, which is null when the service returns null.
        /// </summary>
        protected static object[] _ProtectionRelock(IDeviceBrick device)
        {
            object[] result = { true };
            if (device.SynchronousServiceExists("ATV71ProtectionRelock"))
            {
                object relockResult = device.ExecuteSynchronousDeviceService("ATV71ProtectionRelock", null);

                result = (object[])relockResult;
            }
            return result;
        }

        /// <summary>
        /// Test drive state to see if motor is running or not
        /// </summary>
        /// <returns>true if running; false otherwise</returns>
        protected bool MotorIsRunning()
        {
            // Defaults to false, so any read failure or null value reports the motor as stopped.
            bool motorRunning = false;

            // Uses its own connection manager with a read lock, separate from the transfer
            // connection state.
            ServiceTools.ConnectionManagerTool connectionManager = new ServiceTools.ConnectionManagerTool(serviceTools, LockStates.Read);

            // temporary variable to maintain connection status if the user cancels the save.
            bool connected = false;

            try
            {
                // Keeping the connect result in connected lets the finally block disconnect only a
                // connection this method opened.
                connected = connectionManager.Connect();
                if (connected)
                {
                    // The domain id fills the {0} slot of the cached LRS1 path.
                    object readValue = serviceTools.ReadFunction(String.Format(_LRS1ParameterFullPath, kernel.DomainId));

                    if (readValue != null)
                    {
                        // The read value must be a boxed ushort for this unboxing cast to succeed.
                        ushort lrs1Value = (ushort)readValue;
                        motorRunning = (lrs1Value & _MotorRunningLRS1MaskValue) == _MotorRunningLRS1MaskValue;
                    }
                }
            }
            finally
            {
                if (connected)
                {
                    connectionManager.Disconnect();
                }
            }

            return motorRunning;
        }

        
        /// <summary>
        /// Sends three ShowTab requests for the System view's parameter list, topology and fault
        /// tabs, each with false as the last argument. It always returns { true }.
        /// </summary>
        protected object[] OnlyMonitoringTabDisplay(IDeviceBrick device)
        {
            object[] result = { true };

            IDeviceBrick systemDevice = GetRootDevice(device as DeviceBrick);
            

            systemDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.ShowTab", "System", "ParametersListTabPage", false);
            systemDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.ShowTab", "System", "TopologyTabPage", false);
            systemDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.ShowTab", "System", "FaultTabPage", false);
            return result;
        }


        /// <summary>
        /// Follows ParentDevice links until it reaches a device with no parent or one that is its
        /// own parent. Example: with A under B under C, starting at A returns C.
        /// </summary>
        protected IDeviceBrick GetRootDevice(DeviceBrick _deviceBrick)
        {

            IDeviceBrick _parentDevice;
            _parentDevice = _deviceBrick;

            // Both stop conditions are checked on each step; the self-parent check prevents
            // endless looping on a device that points to itself.
            while (_parentDevice.ParentDevice != null && _parentDevice.ParentDevice != _parentDevice)
            {
                _parentDevice = _parentDevice.ParentDevice;
            }

            return _parentDevice;

        }


        #endregion --------------------- Private Functions ---------------------
    }

}
