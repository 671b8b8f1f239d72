using System;
using ArchitectureLayer.Architecture;

using DataStorageTools = ATV71Dtm.Services.Common.Common.DataStorageTools;
using DD.ProtMgr.Architecture;

using ATV71Dtm.Services.Common.Common;
using ATV71Dtm.Services.Common.Common.DtmStorage;
using log4net;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// Base class for connection protocol related operations
    /// </summary>
    /// <remarks>
    /// This base class should be used by each protocol implementation.
    /// </remarks>
    public abstract class ConnectionTools
    {
        private const string _FunctionNameConnectionTools = "ConnectionTools";

        private const string _ParameterNameKernel = "kernel";
        private const string _ParameterNameProtocolManager = "protocolManager";
        private const string _FunctionNameGetGlobalCommunicationData = "_GetGlobalCommunicationData";
        private const string _ErrorMsgParameterCanNotBeNull = "{0}-{1} : parameter \"{2}\" can not be null.";
        private const string _ErrorMsgNoCommunicationDataAssigned = "{0}-{1} : no communication data assigned.";

        // default config index for locking Ps2 functions
        protected const ushort _DefaultLockedConfigurationIndex = 0x0000;

        /// <summary>
        /// Position of the data within the array returned by the storage service.
        /// </summary>
        private const int _ResultDtmStorageServiceReturnIndex = 0;

        private readonly IKernel kernel;
        private readonly IProtocolsManagerPort protocolsManager;

        private CommunicationStateData globalCommunicationData;

        /// <summary>
        /// The default id matches the key SynchronizedModeTools uses, so both read the same stored
        /// communication state.
        /// </summary>
        private string globalCommunicationDataId = "GlobalCommunicationData";

        /* DEBUG LOGGER CONECTION ID */
        public const String _DtmDriveConnectionDebugLoggerId = "Dtm.Drive.Connection";
        /// <summary>
        /// Connection class debug logger
        /// </summary>
        private readonly ILog connectionDebugLogger = LogManager.GetLogger(_DtmDriveConnectionDebugLoggerId);

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionTools"/> class.
        /// </summary>
        /// <param name="kernel">The kernel.</param>
        /// <param name="protocolsManager">The protocols manager.</param>
        protected ConnectionTools(IKernel kernel, IProtocolsManagerPort protocolsManager)
        {
            this.kernel = kernel;
            this.protocolsManager = protocolsManager;
        }

        /// <summary>
        /// Connection class debug logger
        /// </summary>
        public log4net.ILog ConnectionDebugLogger
        {
            get
            {
                return connectionDebugLogger;
            }
        }

        public IKernel Kernel { get { return kernel; } }
        public IProtocolsManagerPort ProtocolsManager { get { return protocolsManager; } }

        /// <summary>
        /// Checks if the transport communication link has been previously closed. 
        /// If it has been closed the communication link is reopened.
        /// </summary>
        /// <returns>true if the communication link is open, otherwise returns false</returns>
        public abstract bool CheckConnectionClosed();

        /// <summary>
        /// Connects the specified device by the given ownerId.
        /// The ownerId identifies the given functionality that request the connection.
        /// Each functionality shall have a unique ownerId.
        /// </summary>
        /// <param name="ownerId">The owner id, identifies the caller functionality.</param>
        /// <returns>returns the specific connection data, otherwise returns null</returns>
        public abstract object Connect(string ownerId);

        /// <summary>
        /// Disconnects the specified device by the given owner id.
        /// The ownerId identifies the given functionality that request the disconnection.
        /// Each functionality shall have a unique ownerId.
        /// </summary>
        /// <param name="ownerId">The owner id.</param>
        /// <returns>returns true on success, otherwise returns false</returns>
        public abstract bool Disconnect(string ownerId);

        /// <summary>
        /// returns true if the device is in a connected state by the given owner id
        /// </summary>
        /// <param name="ownerId">The owner id.</param>
        /// <returns>returns true on success, otherwise returns false</returns>
        public abstract bool IsConnected(string ownerId);

        /// <summary>
        /// returns the connection data by the given owner id
        /// </summary>
        /// <param name="ownerId">The owner id.</param>
        /// <returns>returns the connection data on success, otherwise returns null</returns>
        public abstract object GetConnectionData(string ownerId);

        /// <summary>
        /// Locks the device by the given ownerId.
        /// The lock causes the device to allow only commands with the lock token.
        /// The stop reads, all write operations and some commands defined by the given filter are rejected.
        /// </summary>
        /// <param name="ownerId">The owner id.</param>
        /// <param name="lockStates">The filter that defines the object acess that are not rejected by the lock request.</param>
        /// <param name="configurationIndex">Index of the configuration.</param>
        /// <returns>
        /// 	<c>true</c> on success, otherwise returns false
        /// </returns>
        public abstract bool LockDevice(string ownerId, LockStates lockStates, ushort configurationIndex);

        /// <summary>
        /// UnLocks the device by the given ownerId.
        /// </summary>
        /// <param name="ownerId">The owner id.</param>
        /// <returns>
        /// 	<c>true</c> on success, otherwise returns false
        /// </returns>
        public abstract bool UnlockDevice(string ownerId);

        /// <summary>
        /// Gets status of the device lock.
        /// </summary>
        /// <param name="ownerId">The owner id.</param>
        /// <returns>the lock status configured by LockDevice</returns>
        public abstract LockStates GetDeviceLockStatus(string ownerId);

        /// <summary>
        /// Gets the device locked state.
        /// </summary>
        /// <param name="ownerId">The owner id.</param>
        /// <returns>true if the device is locked, otherwise returns false</returns>
        public abstract bool GetDeviceLockedState(string ownerId);

        /// <summary>
        /// Gets the device lock id.
        /// </summary>
        /// <param name="ownerId">The owner id.</param>
        /// <returns>untyped lock id</returns>
        public abstract object GetUntypedLockId(string ownerId);

        /// <summary>
        /// The DtmStorage service returns an object array whose first entry is the data. A null or
        /// empty result yields null.
        /// </summary>
        public object GetDtmDataWithCreate(string dataId, IDataParameterLessCreator dataCreator)
        {
            object data = null;
            object[] result = kernel.ServicesManager.ExecuteInternalService("DtmStorage", TransferType.GetWithCreate, dataId, dataCreator);
            if (result != null && result.Length > 0)
            {
                data = result[_ResultDtmStorageServiceReturnIndex];
            }
            return data;
        }


        /// <summary>
        /// False when no communication data can be obtained, otherwise the shared loss flag.
        /// </summary>
        protected bool HasGlobalCommunicationLost
        {
            get
            {
                bool hasGlobalCommunicationLost = false;
                CommunicationStateData _globalCommunicationData = GetGlobalCommunicationData();
                if (_globalCommunicationData != null)
                {
                    hasGlobalCommunicationLost = _globalCommunicationData.HasCommunicationLoss;
                }
                return hasGlobalCommunicationLost;
            }
        }


        /// <summary>
        /// Always returns true, even when no communication data exists to mark.
        /// </summary>
        protected bool SetCommunicationLost()
        {
            CommunicationStateData _globalCommunicationData = GetGlobalCommunicationData();
            if (_globalCommunicationData != null)
            {
                _globalCommunicationData.HasCommunicationLoss = true;
            }
            return true;
        }

        /// <summary>
        /// Asks the service tools whether the link is lost and, only when it is, marks the shared
        /// communication data as lost. The flag is only ever set here, never cleared, so a later
        /// successful check leaves an earlier loss in place.
        /// </summary>
        protected bool CheckAndSetCommunicationLost()
        {
            bool communicationLost = CheckCommunicationLoss();
            if (communicationLost == true)
            {
                CommunicationStateData _globalCommunicationData = GetGlobalCommunicationData();
                if (_globalCommunicationData != null)
                {
                    _globalCommunicationData.HasCommunicationLoss = true;
                }
            }
            return communicationLost;
        }

        /// <summary>
        /// Checks the communication loss.
        /// </summary>
        /// <returns></returns>
        public virtual bool CheckCommunicationLoss()
        {
            bool communicationLost = false;
            ServiceTools serviceTools = GlobalServiceToolsAccessor._GetGlobalServiceTools(kernel);
            if (serviceTools != null)
            {
                communicationLost = serviceTools.CheckCommunicationLoss();
            }
            return communicationLost;
        }

        /// <summary>
        /// Cached after the first successful lookup. While creation returns null, each call asks
        /// the storage service again.
        /// </summary>
        protected CommunicationStateData GetGlobalCommunicationData()
        {
            if (globalCommunicationData == null)
            {
                globalCommunicationData = CreateGlobalCommunicationData();
            }
            return globalCommunicationData;
        }

        protected virtual CommunicationStateData CreateGlobalCommunicationData()
        {
            // The storage service returns the stored object for this id and creates it through the
            // creator when it is absent. Instances sharing the id therefore share one
            // CommunicationStateData, and a loss flagged by one protocol is seen by the others.
            // The cast throws if another type is stored under the id.
            return (CommunicationStateData)GetDtmDataWithCreate(GlobalCommunicationDataId, new DataStorageTools.DataParameterLessCreatorDefault(_CreatePersistentGlobalCommunicationData));
        }

        /// <summary>
        /// Creator passed to the storage service. It is static so the stored object holds no
        /// reference back to this connection instance.
        /// </summary>
        protected static CommunicationStateData _CreatePersistentGlobalCommunicationData()
        {
            return new CommunicationStateData();
        }

        /// <summary>
        /// Changing the id after the data has been cached has no effect on this instance, because
        /// GetGlobalCommunicationData returns the cached object and only a null cache triggers a
        /// new lookup.
        /// </summary>
        protected string GlobalCommunicationDataId
        {
            get
            {
                return globalCommunicationDataId;
            }
            set
            {
                globalCommunicationDataId = value;
            }
        }
    }
}
