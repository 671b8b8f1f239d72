/*
 * Serves as the abstract base for drive communication services: subclasses provide the device
 * reads, writes, locking, configuration switching and file transfers, and the shared code resolves
 * parameters by path or configuration, gates batch reads and writes on DeviceIsLocked, and stores
 * data through the kernel's DtmStorage service. Communication-loss state is a
 * CommunicationStateData object fetched from that storage and cached per instance, and the loss
 * flag, auto-reset flag and auto-disconnect handler all act on it. ConnectionManagerTool pairs
 * Connect with Disconnect so that only the connection and lock it made are undone, and
 * ProgressIndicator turns parameter counts into percentage notifications.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;

using log4net;
using Ps2ParametersManager;

using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ATV71Dtm.Services.Common.Common.DtmStorage;
using ATV71Dtm.Services.Common.Common.DataStorageTools;

using ParametersManager.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Descriptors.DataTypes;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;


namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// Implements IGPInhibateGPUpdate, so an instance passed as the source of a value change
    /// exposes inhibateGPUpdate and confId through that interface.
    /// </summary>
    public  abstract class ServiceTools : IGPInhibateGPUpdate
    {
        #region Constantes

        /// <summary>
        /// The _FunctionName constants fill the {1} slot of the error formats below, naming the
        /// method that reports the error.
        /// </summary>
        private const string _FunctionNameServiceTools = "ServiceTools";

        private const string _FunctionNameGetModbusAddress             = "GetModbusAddress";

        private const string _FunctionNameConvertValueToHexadecimalString = "_ConvertValueToHexadecimalString";
        private const string _FunctionNameConvertHexadecimalToDecimalValueString = "_ConvertHexadecimalToDecimalValueString";

        private const string _FunctionNameUploadParameterValueAsString = "UploadParameterValueAsString";
        private const string _FunctionNameUploadParameter = "UploadParameter";
        private const string _FunctionNameDownloadParameterValue = "DownloadParameterValue";
        private const string _FunctionNameDownloadParameter = "DownloadParameter";

        private const string _FunctionNameStoreDtmData = "_StoreDtmData";
        private const string _FunctionNameGetDtmData = "_GetDtmData";
        private const string _FunctionNameGetDtmDataWithStore = "_GetDtmDataWithStore";
        private const string _FunctionNameGetDtmDataWithCreate = "_GetDtmDataWithCreate";

        private const string _FunctionNameGetGlobalCommunicationData                 = "_GetGlobalCommunicationData";
        private const string _FunctionNameSubscribeToGlobalCommunicationLoss         = "_SubscribeToGlobalCommunicationLoss";
        private const string _FunctionNameUnsubscribeFromGlobalCommunicationLoss     = "_UnsubscribeFromGlobalCommunicationLoss";

        private const string _FunctionNameReadFunctions      = "ReadFunctions";
        private const string _FunctionNameWriteFunctions     = "WriteFunctions";

        private const string _ParameterNameDevice        = "device";
        /// <summary>
        /// Compared with a device's SlotId in ProgressIndicator.ComputeTotalProgression to tell the
        /// drive itself apart from its sub-devices.
        /// </summary>
        private const string _DriveDeviceName            = "Drive";


        /// <summary>
        /// The _ParameterName constants fill the {2} slot of the null-argument formats, naming the
        /// argument that was missing.
        /// </summary>
        private const string _ParameterNameParameter      = "parameter";
        private const string _ParameterNameValueObject    = "valueObject";
        private const string _ParameterNameValueDataType  = "valueDataType";
        private const string _ParameterNameValueString    = "valueString";

        private const string _ParameterNameKernel      = "kernel";
        private const string _ParameterNameHandler     = "handler";

        private const string _ParameterNameParameterIds        = "parameterIds";
        private const string _ParameterNameConfigurationPath   = "configurationPath";
        private const string _ParameterNameConfiguration       = "configuration";

        /// <summary>
        /// Every error format takes the reporting type's full name as {0} and the method name as
        /// {1}; later slots carry the argument, attribute, service id or configuration path
        /// involved.
        /// </summary>
        private const string _ErrorMsgParameterCanNotBeNull                       = "{0}-{1} : error : parameter \"{2}\" can not be null.";
        private const string _ErrorMsgParameterCanNotBeNullOrEmpty                = "{0}-{1} : error : parameter \"{2}\" can not be null or empty.";
        private const string _ErrorMsgCanNotGetProtocolManagerFromDevice          = "{0}-{1} : error : can not get the protocol manager from device \"{2}\".";
        private const string _ErrorMsgCanNotGetAttributeFromParameter             = "{0}-{1} : error : can not get the \"{2}\" attribute from parameter \"{3}\".";
        private const string _ErrorMsgCanNotFindService                           = "{0}-{1} : error : can not find service with id \"{2}\".";
        private const string _ErrorMsgNoCommunicationDataAssigned                 = "{0}-{1} : error : no communication data assigned.";
        private const string _ErrorMsgNoParametersManagerAssigned                 = "{0}-{1} : error : no parameters manager assigned.";
        private const string _ErrorMsgCanNotFindConfiguration                     = "{0}-{1} : error : can not find configuration \"{2}\".";
        private const string _ErrorMsgCanNotGetParameterFromConfiguration         = "{0}-{1} : error : can not get the \"{2}\" parameter from configuration \"{3}\".";

        /// <summary>
        /// Service id passed to the kernel's ServicesManager for every store and get below.
        /// </summary>
        private const string _DtmStorageServiceId        = "DtmStorage";
        /// <summary>
        /// Attribute id of a parameter's current value; its DataType drives the string conversions
        /// in UploadParameterValueAsString and DownloadParameterValue.
        /// </summary>
        private const string _ValueAttributeId           = "Value";
        /// <summary>
        /// Fixed storage key used by the static communication-loss helpers; instances use
        /// GlobalCommunicationDataId instead, which starts with the same text but can be changed.
        /// </summary>
        private const string _GlobalCommunicationDataId  = "GlobalCommunicationData";
        
        #endregion Constantes

        /// <summary>
        /// Builds an instance without an external context, so HasToStopDataTransfer always reads
        /// false.
        /// </summary>
        protected ServiceTools(IDeviceBrick device) : this(device, null)
        {
        }

        /// <summary>
        /// Taken by GlobalCommunicationLossHandler; being protected, subclasses can lock on the
        /// same object.
        /// </summary>
        protected readonly Object lockObject = new Object();
        /// <summary>
        /// Requires a non-null device: its protocols manager and kernel are copied here, and the
        /// kernel is handed to the ParametersManagerTools built for path lookups.
        /// </summary>
        protected ServiceTools(IDeviceBrick device, IExternalContext externalContext)
        {
            this.protocolsManager  = device.ProtocolsManager;            
            this.Kernel = device.Kernel;
            this.externalContext = externalContext;

            this.parametersManagerTools = new ParametersManagerTools(Kernel);
            
            // The setter only acts when the value differs from the field, which already holds
            // false, so with a default of false this line neither reads IsConnected nor subscribes
            // anything.
            this.GlobalCommunicationLossAutoDisconnect = _GlobalCommunicationLossAutoDisconnectDefault;
            
            return;
        }

        #region Services de log

        /// <summary>
        /// log4net returns the same logger for the same name, so this instance logger and the ones
        /// fetched inside the static subscribe helpers write to one category.
        /// </summary>
        private readonly ILog communicationDebugLogger = LogManager.GetLogger(_DtmDriveCommunicationDebugLoggerId);
        public ILog CommunicationDebugLogger
        {
            get
            {
                return this.communicationDebugLogger;
            }
        }

        #endregion
        

        #region Kernel
        /// <summary>
        /// Settable after construction; the storage and communication-state calls use the current
        /// value, while ParametersManagerTools keeps the kernel it was given in the constructor.
        /// </summary>
        private IKernel kernel;
        public IKernel Kernel
        {
            get { return this.kernel; }
            set { this.kernel = value; }
        }
        #endregion
        
        #region ExternalContext

        private readonly IExternalContext externalContext;
        protected IExternalContext ExternalContext
        {
            get
            {
                return this.externalContext;
            }
        }
        
        /// <summary>
        /// Virtual; the base returns the external context's flag, or false when no context was
        /// given.
        /// </summary>
        public virtual bool HasToStopDataTransfer
        {
            get
            {
                bool hasToStopDataTransfer = false;

                if ( this.ExternalContext != null )
                {
                    hasToStopDataTransfer = this.ExternalContext.HasToStopDataTransfer;
                }

                return hasToStopDataTransfer;
            }
        }
        
        #endregion

        #region Tools

        #region Paramètres

        /// <summary>
        /// Assigned from outside; the configuration-path overloads of ReadFunctions and
        /// WriteFunctions log an error and return null or false while it is null.
        /// </summary>
        private IParametersManagerPort parametersManager = null;
        public IParametersManagerPort ParametersManager
        {
            get
            {
                return this.parametersManager;
            }

            set
            {
                this.parametersManager = value;
            }
        }

        private readonly ParametersManagerTools parametersManagerTools;
        public ParametersManagerTools ParametersManagerTools
        {
            get
            {
                return this.parametersManagerTools;
            }
        }

        #endregion        

        #region DTM Storage

        /// <summary>
        /// Stores data under dataId and reports success only when the service is registered and
        /// returns, as its first result, the very object passed in; == on two object values
        /// compares references, not contents. A null kernel or an unregistered service gives false.
        /// </summary>
        public static bool _StoreDtmData(IKernel kernel, string dataId, object data, bool isReadOnly)
        {
            bool storeDtmData = false;

            if ( kernel != null )
            {
                bool serviceRegistered = kernel.ServicesManager.SynchronousServiceRegistered(_DtmStorageServiceId);
                if ( serviceRegistered )
                {
                    object[] results = kernel.ServicesManager.ExecuteInternalService(_DtmStorageServiceId, TransferType.Store, dataId, data, isReadOnly);
                    if ( (results != null) && (results.Length > 0) && (results[_ResultDtmStorageServiceReturnIndex] == data) )
                    {
                        storeDtmData = true;
                    }
                }
                else
                {
                    string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotFindService, typeof(ServiceTools).GetType().FullName, _FunctionNameStoreDtmData, _DtmStorageServiceId);
                }
            }
            else
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(ServiceTools).GetType().FullName, _FunctionNameStoreDtmData, _ParameterNameKernel);
            }

            return storeDtmData;
        }

        /// <summary>
        /// The instance storage methods pass the current Kernel, so they return false or null while
        /// no kernel is set.
        /// </summary>
        public bool StoreDtmData(string dataId, object data, bool isReadOnly)
        {
            bool storeDtmData = ServiceTools._StoreDtmData(this.Kernel, dataId, data, isReadOnly);
            
            return storeDtmData;
        }
        /// <summary>
        /// Stores writable data, passing isReadOnly as false.
        /// </summary>
        public bool StoreDtmData(string dataId, object data)
        {
            bool storeDtmData = this.StoreDtmData(dataId, data, false);
            
            return storeDtmData;
        }
        
        /// <summary>
        /// Returns the first element of the service's result array, or null for a null kernel, a
        /// null result or an empty array; unlike _StoreDtmData it calls the service without first
        /// checking that it is registered.
        /// </summary>
        public static object _GetDtmData(IKernel kernel, string dataId)
        {
            object retrievedData = null;

            if ( kernel != null )
            {
                object[] results = kernel.ServicesManager.ExecuteInternalService(_DtmStorageServiceId, TransferType.Get, dataId);
                
                if ( (results != null) && (results.Length > 0) )
                {
                    retrievedData = results[_ResultDtmStorageServiceReturnIndex];
                }
            }
            else
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(ServiceTools).GetType().FullName, _FunctionNameGetDtmData, _ParameterNameKernel);
            }

            return retrievedData;
        }

        /// <summary>
        /// Same result handling as _GetDtmData, but sends TransferType.GetWithStore together with
        /// the data; what ends up stored is decided by the storage service.
        /// </summary>
        public static object _GetDtmDataWithStore(IKernel kernel, string dataId, object data)
        {
            object retrievedData = null;

            if ( kernel != null )
            {
                object[] results = kernel.ServicesManager.ExecuteInternalService(_DtmStorageServiceId, TransferType.GetWithStore, dataId, data);
                
                if ( (results != null) && (results.Length > 0) )
                {
                    retrievedData = results[_ResultDtmStorageServiceReturnIndex];
                }
            }
            else
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(ServiceTools).GetType().FullName, _FunctionNameGetDtmDataWithStore, _ParameterNameKernel);
            }

            return retrievedData;
        }

        /// <summary>
        /// Sends TransferType.GetWithCreate with a parameterless creator and returns the first
        /// result, so callers cast it to the type that creator builds.
        /// </summary>
        public static object _GetDtmDataWithCreate(IKernel kernel, string dataId, IDataParameterLessCreator dataCreator)
        {            
            object retrievedData = null;

            if ( kernel != null )
            {
                object[] results = kernel.ServicesManager.ExecuteInternalService(_DtmStorageServiceId, TransferType.GetWithCreate, dataId, dataCreator);
                
                if ( (results != null) && (results.Length > 0) )
                {
                    retrievedData = results[_ResultDtmStorageServiceReturnIndex];
                }
            }
            else
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(ServiceTools).GetType().FullName, _FunctionNameGetDtmDataWithCreate, _ParameterNameKernel);
            }

            return retrievedData;
        }

        public object GetDtmData(string dataId)
        {
            object retrievedData = ServiceTools._GetDtmData(this.Kernel, dataId);
            
            return retrievedData;
        }

        public object GetDtmDataWithStore(string dataId, object data)
        {
            object retrievedData = ServiceTools._GetDtmDataWithStore(this.Kernel, dataId, data);
            
            return retrievedData;
        }

        public object GetDtmDataWithCreate(string dataId, IDataParameterLessCreator dataCreator)
        {
            object retrievedData = ServiceTools._GetDtmDataWithCreate(this.Kernel, dataId, dataCreator);
            
            return retrievedData;
        }
        
        #endregion

        #region Hexadécimal

        /// <summary>
        /// Formats an integer as fixed-width uppercase hex: the data type decides signed or
        /// unsigned parsing and, by word size, eight digits above _DataSizeShort or four otherwise.
        /// Example: unsigned 255 of word size 1 gives 00FF, of word size 2 gives 000000FF.
        /// valueObject.ToString() runs before the try, so a null value throws, while a parse
        /// failure such as 4294967296 or non-numeric text returns null.
        /// </summary>
        public static string _ConvertValueToHexadecimalString(object valueObject, IDataType valueDataType)
        {
            string convertValueToHexadecimalString = null;
            string valueString = valueObject.ToString();
            try
            {
                bool isSigned = ParametersManagerTools._IsSignedData(valueDataType);
                ushort wordSize = (ushort)ParametersManagerTools._GetDataWordSize(valueDataType);
                
                
                if ( (isSigned) == false )
                {
                    uint unsignedValue = uint.Parse(valueString, CultureInfo.InvariantCulture);
                    if ( wordSize > _DataSizeShort )
                    {
                        convertValueToHexadecimalString = unsignedValue.ToString(_IntegerHexadecimalStringFormat, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        convertValueToHexadecimalString = unsignedValue.ToString(_ShortHexadecimalStringFormat, CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    int signedValue = int.Parse(valueString, CultureInfo.InvariantCulture);
                    if ( wordSize > _DataSizeShort )
                    {
                        convertValueToHexadecimalString = signedValue.ToString(_IntegerHexadecimalStringFormat, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        convertValueToHexadecimalString = signedValue.ToString(_ShortHexadecimalStringFormat, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch(Exception)
            {
            }

            return convertValueToHexadecimalString;
        }

        /// <summary>
        /// Reverses _ConvertValueToHexadecimalString: the text is parsed as 32 bits when the word
        /// size exceeds _DataSizeShort and as 16 bits otherwise, and signed types reinterpret the
        /// bits as two's complement. Example: FFFF gives 65535 unsigned or -1 signed at word size
        /// 1. NumberStyles.HexNumber accepts no 0x prefix, so such input, like too long or non-hex
        /// text, ends in null.
        /// </summary>
        public static string _ConvertHexadecimalToDecimalValueString(string valueString, IDataType valueDataType)
        {
            string convertHexadecimalToDecimalValueString = null;

            try
            {
                bool isSigned = ParametersManagerTools._IsSignedData(valueDataType);
                ushort wordSize = (ushort)ParametersManagerTools._GetDataWordSize(valueDataType);

                if ( wordSize > _DataSizeShort )
                {
                    uint unsignedValue = uint.Parse(valueString, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if ( (isSigned) == false )
                    {
                        convertHexadecimalToDecimalValueString = unsignedValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // The cast reinterprets the 32 bits, so FFFFFFFF becomes -1 in the default
                        // unchecked context.
                        int signedValue = (int)unsignedValue;
                        convertHexadecimalToDecimalValueString = signedValue.ToString(CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    ushort unsignedValue = ushort.Parse(valueString, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if ( (isSigned) == false )
                    {
                        convertHexadecimalToDecimalValueString = unsignedValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        short signedValue = (short)unsignedValue;
                        convertHexadecimalToDecimalValueString = signedValue.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            catch(Exception)
            {
            }

            return convertHexadecimalToDecimalValueString;
        }
        
        /// <summary>
        /// Reverses the byte order of a hex string by copying two-character pairs from the end:
        /// 12345678 becomes 78563412. The input is expected to have an even length; with an odd
        /// length the first character is never copied, so ABC yields BC.
        /// </summary>
        public static string _SwitchEndian(string hexValue)
        {
            int byteHexStringLength = 2;

            StringBuilder sb = new StringBuilder(hexValue.Length);

            for ( int i = hexValue.Length - byteHexStringLength; i >= 0; i -= byteHexStringLength )
            {
                sb.Append(hexValue.Substring(i, byteHexStringLength));
            }

            string convertedValuestring = sb.ToString();

            return convertedValuestring;
        }

        #endregion

        #region CommunicationData

        /// <summary>
        /// Static access to the communication state under the fixed GlobalCommunicationData key;
        /// the creator hands the storage service a new CommunicationStateData from
        /// _CreatePersistentGlobalCommunicationData when it is called.
        /// </summary>
        protected static CommunicationStateData _GetGlobalCommunicationData(IKernel kernel)
        {
            //Get.WithCreate
            CommunicationStateData globalCommunicationData = (CommunicationStateData)ServiceTools._GetDtmDataWithCreate(kernel, _GlobalCommunicationDataId, new DataParameterLessCreatorDefault(ServiceTools._CreatePersistentGlobalCommunicationData));
            return globalCommunicationData;
        }

        /// <summary>
        /// Per-instance cache: once a non-null state object is obtained it is reused, and a null
        /// result leaves the cache empty so the next call asks storage again.
        /// </summary>
        protected CommunicationStateData globalCommunicationData = null;
        protected CommunicationStateData GetGlobalCommunicationData()
        {
            if ( this.globalCommunicationData == null )
            {
                this.globalCommunicationData = this.CreateGlobalCommunicationData();
            }

            return this.globalCommunicationData;
        }
        /// <summary>
        /// Virtual, so a subclass can supply the state another way; the base looks it up under
        /// GlobalCommunicationDataId, not the fixed key of the static helpers, so changing that id
        /// separates the instance state from the static one.
        /// </summary>
        protected virtual CommunicationStateData CreateGlobalCommunicationData()
        {
            //Get.WithCreate
            CommunicationStateData globalCommunicationData = (CommunicationStateData)this.GetDtmDataWithCreate(this.GlobalCommunicationDataId, new DataParameterLessCreatorDefault(ServiceTools._CreatePersistentGlobalCommunicationData));
            return globalCommunicationData;
        }

        protected static CommunicationStateData _CreatePersistentGlobalCommunicationData()
        {
            return new CommunicationStateData();
        }

        /// <summary>
        /// Changing this after the first GetGlobalCommunicationData call has no effect on this
        /// instance, because the cached object is not fetched again.
        /// </summary>
        private String globalCommunicationDataId = "GlobalCommunicationData";
        protected String GlobalCommunicationDataId
        {
            get
            {
                return this.globalCommunicationDataId;
            }
            set
            {
                this.globalCommunicationDataId = value;
            }
        }
        
        #endregion
        
        #endregion

        #region Fonctions de lecture

        /// <summary>
        /// Read by ConnectionManagerTool to decide whether it must connect the service, and by the
        /// auto-disconnect code to decide whether to subscribe or to disconnect.
        /// </summary>
        public abstract bool IsConnected
        {
            get;
            protected set;
        }

        // ******************** ReadFunction ********************
        public abstract object ReadFunctionWithAddress(object address);
        /// <summary>
        /// Resolves the path through ParametersManagerTools and passes the result to the abstract
        /// ReadFunction(IParameter) without a null check, unlike WriteFunction(string, ushort).
        /// </summary>
        public object ReadFunction(string parameterFullPath)
        {
            IParameter parameter = this.ParametersManagerTools.GetExistingParameter(parameterFullPath);

            object readValue = this.ReadFunction(parameter);
            
            return readValue;
        }
        public abstract object ReadFunction(IParameter parameter);


        // ******************** ReadFunctions ********************
        public abstract IDictionary<object, object> ReadFunctionsWithAddress(IList<object> addresses);

        /// <summary>
        /// Reads nothing and returns an empty dictionary unless DeviceIsLocked is true; otherwise
        /// each parameter is read in order and only non-null values are kept. A parameter listed
        /// twice whose reads are both non-null makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public virtual IDictionary<IParameter, object> ReadFunctions(IList<IParameter> parameters)
        {
            Dictionary<IParameter, object> parameterValues = new Dictionary<IParameter, object>();

            if ( this.DeviceIsLocked == true )
            {
                for ( int i = 0, nbParameters = parameters.Count; i < nbParameters; i++)
                {
                    IParameter parameter = parameters[i];
                    object parameterValue = this.ReadFunction(parameter);
                    
                    if ( parameterValue != null )
                    {
                        parameterValues.Add(parameter, parameterValue);
                    }
                }
            }

            return parameterValues;
        }

        /// <summary>
        /// Treats configurationPath as relative to ParametersManager.
        /// </summary>
        public virtual IDictionary<string, object> ReadFunctions(IList<string> parameterIds, string configurationPath)
        {
            return ReadFunctions(parameterIds, configurationPath, false);
        }
        
        /// <summary>
        /// Returns null for a null id list, an empty path, a missing ParametersManager or an
        /// unknown configuration, logging each case when error logging is on. isFullPath picks
        /// ParametersManagerTools.GetElement over ParametersManager.GetElement, yet
        /// ParametersManager must be non-null in both cases.
        /// </summary>
        public virtual IDictionary<string, object> ReadFunctions(IList<string> parameterIds, string configurationPath, bool isFullPath)
        {
            IDictionary<string, object> parameterValues = null;

            if ( parameterIds != null)
            {
                bool isConfigurationPath = !string.IsNullOrEmpty(configurationPath);
                if ( isConfigurationPath )
                {
                    IConfiguration configuration = null;
                    if ( this.ParametersManager != null )
                    {
                        if ( isFullPath )
                        {
                            configuration = this.ParametersManagerTools.GetElement(configurationPath) as IConfiguration;
                        }
                        else
                        {
                            configuration = this.ParametersManager.GetElement(configurationPath) as IConfiguration;
                        }

                        if ( configuration != null )
                        {
                            parameterValues = this.ReadFunctions(parameterIds, configuration);
                        }
                        else if ( this.CommunicationDebugLogger.IsErrorEnabled )
                        {
                            string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotFindConfiguration, this.GetType().FullName, _FunctionNameReadFunctions, configurationPath);
                            this.CommunicationDebugLogger.Error(message);
                        }
                    }
                    else if ( this.CommunicationDebugLogger.IsErrorEnabled )
                    {
                        string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgNoParametersManagerAssigned, this.GetType().FullName, _FunctionNameReadFunctions);
                        this.CommunicationDebugLogger.Error(message);
                    }
                }
                else if ( this.CommunicationDebugLogger.IsErrorEnabled )
                {
                    string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNullOrEmpty, this.GetType().FullName, _FunctionNameReadFunctions, _ParameterNameConfigurationPath);
                    this.CommunicationDebugLogger.Error(message);
                }
            }
            else if ( this.CommunicationDebugLogger.IsErrorEnabled )
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, this.GetType().FullName, _FunctionNameReadFunctions, _ParameterNameParameterIds);
                this.CommunicationDebugLogger.Error(message);
            }

            return parameterValues;
        }

        /// <summary>
        /// Maps every id to a parameter of the configuration before any read; one unknown id logs
        /// an error, clears the list and makes the method return null, so no partial read is
        /// issued. An empty id list also returns null. The values come back keyed by the caller's
        /// ids, not by parameter.
        /// </summary>
        public virtual IDictionary<string, object> ReadFunctions(IList<string> parameterIds, IConfiguration configuration)
        {
            Dictionary<string, object> parameterValues = null;
            
            if ( parameterIds != null )
            {
                if ( configuration != null )
                {
                    List<IParameter> parameters = new List<IParameter>();

                    int nbParameters = parameterIds.Count;
                    for ( int i = 0; i < nbParameters; i++)
                    {
                        string parameterId = parameterIds[i];
                        IParameter parameter = configuration.GetParameter(parameterId);
                        if ( parameter != null )
                        {
                            parameters.Add(parameter);
                        }
                        else
                        {
                            if ( this.CommunicationDebugLogger.IsErrorEnabled )
                            {
                                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotGetParameterFromConfiguration, this.GetType().FullName, 
                                                               _FunctionNameReadFunctions, parameterId, configuration.Path);
                                this.CommunicationDebugLogger.Error(message);
                            }

                            parameters.Clear();
                            break;
                        }
                    }

                    // A non-empty list here means no id was missing, so parameters holds exactly
                    // nbParameters entries and index i pairs parameterIds[i] with parameters[i] in
                    // the loop below.
                    if ( parameters.Count > 0 )
                    {
                        IDictionary<IParameter, object> valuedParameters = this.ReadFunctions(parameters);
                        if ( valuedParameters != null )
                        {
                            parameterValues = new Dictionary<string, object>();

                            // A parameter that read null, or every parameter when the device was
                            // not locked, is left out of valuedParameters and gets null here.
                            for ( int i = 0; i < nbParameters; i++)
                            {
                                IParameter parameter = parameters[i];
                                object value;
                                valuedParameters.TryGetValue(parameter, out value);
                                
                                string parameterId = parameterIds[i];

                                // A repeated id in parameterIds makes Add throw ArgumentException.
                                parameterValues.Add(parameterId, value);
                            }
                        }
                    }
                }
                else if ( this.CommunicationDebugLogger.IsErrorEnabled )
                {
                    string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, this.GetType().FullName, _FunctionNameReadFunctions, _ParameterNameConfiguration);
                    this.CommunicationDebugLogger.Error(message);
                }
            }
            else if ( this.CommunicationDebugLogger.IsErrorEnabled )
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, this.GetType().FullName, _FunctionNameReadFunctions, _ParameterNameParameterIds);
                this.CommunicationDebugLogger.Error(message);
            }

            return parameterValues;
        }

        // ******************** UploadParameterValue ********************
        public abstract object UploadParameterValueFromAddressAsObject(params object[] addressDatas);
        public abstract object UploadParameterValueAsObject(IParameter parameter);
        
        public abstract string UploadParameterValueFromAddressToPM(params object[] addressDatas);
        public abstract string UploadParameterValueFromAddressAsString(params object[] addressDatas);

        /// <summary>
        /// Looks up the Value attribute only to learn its data type, then delegates to the abstract
        /// overload; a parameter without that attribute yields null without calling it.
        /// </summary>
        public virtual string UploadParameterValueAsString(IParameter parameter)
        {
            string parameterValue = null;

            IAttribute valueAttribute = parameter.GetAttribute(_ValueAttributeId);
            if ( valueAttribute != null )
            {
                parameterValue = this.UploadParameterValueAsString(parameter, valueAttribute.DataType);
            }

            return parameterValue;
        }

        public abstract string UploadParameterValueAsString(IParameter parameter, IDataType valueDataType);

        /// <summary>
        /// Uploads without inhibiting the GP update.
        /// </summary>
        public virtual bool UploadParameter(IParameter parameter)
        {
            bool uploadParameter = this.UploadParameter(parameter, false);
            
            return uploadParameter;
        }

        /// <summary>
        /// Reads the value from the device as a string and, when it is non-empty and the parameter
        /// has a Value attribute, writes it into that attribute with this instance as the change
        /// source. An empty or null read returns false and leaves the attribute untouched.
        /// </summary>
        public virtual bool UploadParameter(IParameter parameter, bool inhibateGPUpdate)
        {
            bool uploadParameter = false;

            string valueString = this.UploadParameterValueAsString(parameter);
            bool isValueStringValid = ! string.IsNullOrEmpty(valueString);
            if ( isValueStringValid )
            {
                IAttribute valueAttribute = parameter.GetAttribute(_ValueAttributeId);
                if ( valueAttribute != null )
                {
                    // The flag is raised only around ChangeFrom, and the source passed to that
                    // call exposes it through IGPInhibateGPUpdate.InhibateGPUpdate; it is cleared
                    // right afterwards so later changes are not inhibited.
                    this.inhibateGPUpdate = inhibateGPUpdate;
                    valueAttribute.ChangeFrom(this, valueString);
                    this.inhibateGPUpdate = false;
                    uploadParameter = true;
                }
            }

            return uploadParameter;
        }

        // ******************** ReadParametersFromFamily ********************
        public abstract Dictionary<string, object> ReadParametersFromFamily(IList<string> parameterIds, IGroup parametersFamily);

        // ******************** ReadMultipleParameters ********************
        public abstract ushort[] ReadMultipleParameters(ushort startAdd, ushort nbOfRegisters);

        // ******************** UploadBlocksOfParameters ********************

        public abstract bool UploadParametersByBlocks(IList<IParameter> parameters);

        public abstract bool UploadOneBlockOfParameters(IList<IParameter> block);

        #endregion

        #region Fonctions d'écriture

        // ******************** WriteFunction ********************
        public abstract bool WriteFunction(IParameter parameter, ushort value);
        public abstract bool WriteFunctionWithAddress(object address, ushort value);

        /// <summary>
        /// Writes the parameter's default value; the resolved parameter goes to
        /// WriteFunction(IParameter), which returns false for null.
        /// </summary>
        public bool WriteFunction(string parameterFullPath)
        {
            IParameter parameter = this.ParametersManagerTools.GetExistingParameter(parameterFullPath);

            bool written = this.WriteFunction(parameter);

            return written;
        }

        /// <summary>
        /// Returns false without any device write when the path does not resolve to a parameter.
        /// </summary>
        public bool WriteFunction(string parameterFullPath, ushort value)
        {
            bool written = false;

            IParameter parameter = this.ParametersManagerTools.GetExistingParameter(parameterFullPath);
            if ( parameter != null )
            {
                written = this.WriteFunction(parameter, value);
            }

            return written;
        }

        /// <summary>
        /// Fetches the default-value attribute through ParametersManagerTools and converts it to
        /// ushort before the abstract write; a null parameter or a missing default gives false.
        /// </summary>
        public bool WriteFunction(IParameter parameter)
        {
            bool written = false;

            if ( parameter != null )
            {
                IAttribute defaultValueAttribute = ParametersManagerTools._GetParameterDefaultValueAttribute(parameter);
                if ( defaultValueAttribute != null )
                {
                    ushort defaultValue = ParametersManagerTools._GetAttributeUShortValue(defaultValueAttribute);
                    written = this.WriteFunction(parameter, defaultValue);
                }
            }

            return written;
        }

        // ******************** WriteFunctions ********************
        public abstract bool WriteFunctionsWithAddress(IList<object> addresses, IList<ushort> values);

        /// <summary>
        /// Writes each parameter's default value, combining results with &amp;= so one failed write
        /// makes the whole call false while every parameter is still attempted. When DeviceIsLocked
        /// is false nothing is written and true is returned, as it also is for an empty list.
        /// </summary>
        public virtual bool WriteFunctions(IList<IParameter> parameters)
        {
            bool success = true;

            if ( this.DeviceIsLocked == true )
            {
                for ( int i = 0, nbParameters = parameters.Count; i < nbParameters; i++)
                {
                    IParameter parameter = parameters[i];
                    bool written = this.WriteFunction(parameter);

                    success &= written;
                }
            }

            return success;
        }

        /// <summary>
        /// Writes values[i] to parameters[i], so values must hold at least as many entries as
        /// parameters. Unlike the default-value overload it returns false when the device is not
        /// locked; with a lock and an empty list it returns true.
        /// </summary>
        public virtual bool WriteFunctions(IList<IParameter> parameters, IList<ushort> values)
        {
            bool success = false;

            if ( this.DeviceIsLocked == true )
            {
                success = true;

                for ( int i = 0, nbParameters = parameters.Count; i < nbParameters; i++)
                {
                    IParameter parameter = parameters[i];
                    ushort value = values[i];
                    bool written = this.WriteFunction(parameter, value);

                    success &= written;
                }
            }

            return success;
        }

        /// <summary>
        /// Resolves configurationPath only through ParametersManager.GetElement, as there is no
        /// full-path option here; a null id list, empty path, missing manager or unknown
        /// configuration logs an error and gives false.
        /// </summary>
        public virtual bool WriteFunctions(IList<string> parameterIds, IList<ushort> values, string configurationPath)
        {
            bool success = false;

            if ( parameterIds != null)
            {
                bool isConfigurationPath = !string.IsNullOrEmpty(configurationPath);
                if ( isConfigurationPath )
                {
                    IConfiguration configuration = null;
                    if ( this.ParametersManager != null )
                    {
                        configuration = this.ParametersManager.GetElement(configurationPath) as IConfiguration;

                        if ( configuration != null )
                        {
                            success = this.WriteFunctions(parameterIds, values, configuration);
                        }
                        else if ( this.CommunicationDebugLogger.IsErrorEnabled )
                        {
                            string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotFindConfiguration, this.GetType().FullName, _FunctionNameWriteFunctions, configurationPath);
                            this.CommunicationDebugLogger.Error(message);
                        }
                    }
                    else if ( this.CommunicationDebugLogger.IsErrorEnabled )
                    {
                        string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgNoParametersManagerAssigned, this.GetType().FullName, _FunctionNameWriteFunctions);
                        this.CommunicationDebugLogger.Error(message);
                    }
                }
                else if ( this.CommunicationDebugLogger.IsErrorEnabled )
                {
                    string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNullOrEmpty, this.GetType().FullName, _FunctionNameWriteFunctions, _ParameterNameConfigurationPath);
                    this.CommunicationDebugLogger.Error(message);
                }
            }
            else if ( this.CommunicationDebugLogger.IsErrorEnabled )
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, this.GetType().FullName, _FunctionNameWriteFunctions, _ParameterNameParameterIds);
                this.CommunicationDebugLogger.Error(message);
            }

            return success;
        }

        /// <summary>
        /// Same all-or-nothing id lookup as the read overload: a single unknown id clears the list
        /// and nothing is written. An empty id list also returns false, since
        /// WriteFunctions(parameters, values) is then never called.
        /// </summary>
        public virtual bool WriteFunctions(IList<string> parameterIds, IList<ushort> values, IConfiguration configuration)
        {
            bool success = false;

            if ( parameterIds != null )
            {
                if ( configuration != null )
                {
                    List<IParameter> parameters = new List<IParameter>();

                    for ( int i = 0, nbParameters = parameterIds.Count; i < nbParameters; i++)
                    {
                        string parameterId = parameterIds[i];
                        IParameter parameter = configuration.GetParameter(parameterId);
                        if ( parameter != null )
                        {
                            parameters.Add(parameter);
                        }
                        else
                        {
                            if ( this.CommunicationDebugLogger.IsErrorEnabled )
                            {
                                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotGetParameterFromConfiguration, this.GetType().FullName, 
                                                               _FunctionNameWriteFunctions, parameterId, configuration.Path);
                                this.CommunicationDebugLogger.Error(message);
                            }

                            parameters.Clear();
                            break;
                        }
                    }

                    // values is passed through unchanged, so its entries line up with parameterIds
                    // by index.
                    if ( parameters.Count > 0 )
                    {
                        success = this.WriteFunctions(parameters, values);
                    }
                }
                else if ( this.CommunicationDebugLogger.IsErrorEnabled )
                {
                    string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, this.GetType().FullName, _FunctionNameWriteFunctions, _ParameterNameConfiguration);
                    this.CommunicationDebugLogger.Error(message);
                }
            }
            else if ( this.CommunicationDebugLogger.IsErrorEnabled )
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, this.GetType().FullName, _FunctionNameWriteFunctions, _ParameterNameParameterIds);
                this.CommunicationDebugLogger.Error(message);
            }

            return success;
        }

        #endregion

        #region UmasFile

        /// <summary>
        /// Holds the identity of a UMAS file, fixed at construction (name, type, subtype, version,
        /// subversion), plus content and packet size that can be set afterwards; UploadUmasFile and
        /// DownloadUmasFile take it as their argument.
        /// </summary>
        public class UmasFileDescriptor
        {
            public UmasFileDescriptor(string fileName, byte type, byte subType, byte version, byte subVersion)
            {
                this.fileName = fileName;
                this.type = type;
                this.subType = subType;
                this.version = version;
                this.subVersion = subVersion;
            }

            /// <summary>
            /// Builds a descriptor from five group attributes and returns null unless every
            /// attribute is present, the name is non-empty and all four byte fields parse. Each
            /// check runs even after an earlier failure, with success carrying the result.
            /// byte.Parse uses the current culture and accepts 0 to 255, so 300 fails by
            /// OverflowException and 1.5 by FormatException; a null group also yields null.
            /// </summary>
            public static UmasFileDescriptor _CreateUmasFileDescriptor(IGroup umasGroup)
            {
                UmasFileDescriptor umasFileDescriptor = null;
                if ( umasGroup != null )
                {
                    bool success = true;
                    string fileName = null;
                    byte type = 0;
                    byte subType = 0;
                    byte version = 0;
                    byte subVersion = 0;

                    IAttribute attribute = umasGroup.GetAttribute(_UmasFileNameAttributeId);
                    if ( attribute != null )
                    {
                        fileName = attribute.AsString();
                        success &= !string.IsNullOrEmpty(fileName);
                    }
                    else
                    {
                        success = false;
                    }

                    attribute = umasGroup.GetAttribute(_UmasFileTypeAttributeId);
                    if ( attribute != null )
                    {
                        try
                        {
                            type = byte.Parse(attribute.AsString());
                        }
                        catch ( FormatException )
                        {
                            success = false;
                        }
                        catch ( OverflowException )
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        success = false;
                    }

                    attribute = umasGroup.GetAttribute(_UmasFileSubTypeAttributeId);
                    if ( attribute != null )
                    {
                        try
                        {
                            subType = byte.Parse(attribute.AsString());
                        }
                        catch ( FormatException )
                        {
                            success = false;
                        }
                        catch ( OverflowException )
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        success = false;
                    }

                    attribute = umasGroup.GetAttribute(_UmasFileVersionAttributeId);
                    if ( attribute != null )
                    {
                        try
                        {
                            version = byte.Parse(attribute.AsString());
                        }
                        catch ( FormatException )
                        {
                            success = false;
                        }
                        catch ( OverflowException )
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        success = false;
                    }

                    attribute = umasGroup.GetAttribute(_UmasFileSubVersionAttributeId);
                    if ( attribute != null )
                    {
                        try
                        {
                            subVersion = byte.Parse(attribute.AsString());
                        }
                        catch ( FormatException )
                        {
                            success = false;
                        }
                        catch ( OverflowException )
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        success = false;
                    }

                    if ( success )
                    {
                        umasFileDescriptor = new UmasFileDescriptor(fileName, type, subType, version, subVersion);
                    }
                }

                return umasFileDescriptor;
            }

            private readonly string fileName;
            public string FileName
            {
                get
                {
                    return this.fileName;
                }
            }

            private readonly byte type;
            public byte Type
            {
                get
                {
                    return this.type;
                }
            }

            private readonly byte subType;
            public byte SubType
            {
                get
                {
                    return this.subType;
                }
            }

            private readonly byte version;
            public byte Version
            {
                get
                {
                    return this.version;
                }
            }

            private readonly byte subVersion;
            public byte SubVersion
            {
                get
                {
                    return this.subVersion;
                }
            }

            /// <summary>
            /// Set by neither the constructor nor the factory; it stays null until assigned.
            /// </summary>
            private byte[] content = null;
            public byte[] Content
            {
                get
                {
                    return this.content;
                }
                set
                {
                    this.content = value;
                }
            }

            private const string _UmasFileNameAttributeId = "UmasFileName";
            private const string _UmasFileTypeAttributeId = "UmasFileType";
            private const string _UmasFileSubTypeAttributeId = "UmasFileSubType";
            private const string _UmasFileVersionAttributeId = "UmasFileVersion";
            private const string _UmasFileSubVersionAttributeId = "UmasFileSubVersion";

            private const string _FunctionNameAddUmasFile = "AddUmasFile";

            private const string _ErrorMsgCanNotGetUmasFileAttributeFrom = "{0}-{1} : can not get umas file attribute \"{2}\" from \"{3}\".";
            private const string _ErrorMsgCanNotConvertAttributeValueTo = "{0}-{1} : can not convert attribute \"{2}\" value \"{3}\" to \"{4}\".";

            /// <summary>
            /// Defaults to 100 and can be changed per descriptor.
            /// </summary>
            private ushort umasFilePacketSize = 100;
            public ushort UmasFilePacketSize
            {
                get
                {
                    return this.umasFilePacketSize;
                }
                set
                {
                    this.umasFilePacketSize = value;
                }
            }
        }

        public abstract bool UploadUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor);

        public abstract bool DownloadUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor);

        #endregion
        #region Connect
        /// <summary>
        /// The base only sets up the auto-disconnect subscription when
        /// GlobalCommunicationLossAutoDisconnect is true and always reports success; an override
        /// that opens the real connection can call it to keep that subscription.
        /// </summary>
        public virtual bool Connect()
        {
            if ( this.GlobalCommunicationLossAutoDisconnect == true )
            {
                this.SubscribeAutoDisconnectToGlobalCommunicationLoss();
            }

            return true;
        }

        #endregion Connect

        #region Disconnect
        /// <summary>
        /// Always drops the auto-disconnect subscription whatever the current setting, so a later
        /// Connect starts unsubscribed; the guard in the unsubscribe method makes a repeated call
        /// do nothing.
        /// </summary>
        public virtual bool Disconnect()
        {
            this.UnsubscribeAutoDisconnectFromGlobalCommunicationLoss();

            return true;
        }

        #endregion Disconnect

        #region ConnectionId

        private string connectionId;
        /// <summary>
        /// Virtual with a protected setter; this class never assigns it.
        /// </summary>
        public virtual string ConnectionId
        {
            get
            {
                return this.connectionId;
            }
            protected set
            {
                this.connectionId = value;
            }
        }

        #endregion

        #region ProtocolManager
        /// <summary>
        /// Captured from the device in the constructor and never replaced.
        /// </summary>
        private readonly IProtocolsManagerPort protocolsManager;
        public IProtocolsManagerPort ProtocolsManager
        {
            get
            {
                return this.protocolsManager;
            }
        }

        public abstract object GetUntypedProtocolAddress(IParameter parameter);
        #endregion ProtocolManager

        #region Lock
        /// <summary>
        /// Gates the batch ReadFunctions and WriteFunctions; GlobalCommunicationLossHandler reads
        /// this field directly, so an override of the DeviceIsLocked property does not change that
        /// handler's check.
        /// </summary>
        private bool deviceIsLocked = false;
        public virtual bool DeviceIsLocked
        {
            get
            {
                return this.deviceIsLocked;
            }
            protected set
            {
                this.deviceIsLocked = value;
            }
        }

        /// <summary>
        /// ConnectionManagerTool treats a null value as no lock held and takes a fresh lock; any
        /// non-null value makes it widen the existing lock and restore it on Disconnect.
        /// </summary>
        private object untypedLockId = null;
        public virtual object UntypedLockId
        {
            get
            {
                return this.untypedLockId;
            }
            protected set
            {
                this.untypedLockId = value;
            }
        }

        /// <summary>
        /// ConnectionManagerTool combines LockStates with |, so these calls can receive merged lock
        /// states as well as single ones.
        /// </summary>
        public abstract bool LockDevice(LockStates requestAction);
        public abstract bool LockDevice(LockStates requestAction, ConfigurationTools.ConfigurationId configuration);
        public abstract bool UnlockDevice();

        #endregion

        #region GetLockDeviceStatus

        public abstract LockStates GetLockDeviceStatus();
        #endregion GetLockDeviceStatus


        #region HostedConfiguration

        /// <summary>
        /// When ConnectionManagerTool is asked to lock ConfigurationId.No it locks this
        /// configuration instead.
        /// </summary>
        public abstract ConfigurationTools.ConfigurationId HostedConfiguration
        {
            get;
        }

        public abstract bool SetHostedConfiguration(ConfigurationTools.ConfigurationId newConfiguration);

        public abstract bool SwitchRemoteConfiguration(ConfigurationTools.ConfigurationId newConfiguration, bool waitSwitchEnd);
        public abstract bool SwitchRemoteConfiguration(ConfigurationTools.ConfigurationId newConfiguration);

        public abstract ConfigurationTools.ConfigurationId GetRemoteActiveConfiguration();
        public abstract Ps2ParametersManagerBrick.eConfId GetLocalActiveConfiguration();

        #region ConnectionManagerTool

        /// <summary>
        /// Pairs connect and lock with their undo: Connect records whether it opened the connection
        /// and whether it took a new lock or widened an existing one, and Disconnect reverses
        /// exactly those steps, restoring an earlier lock state rather than unlocking. Lock
        /// requests made while this tool is disconnected are stored and applied at the next
        /// Connect.
        /// </summary>
        public class ConnectionManagerTool
        {
            #region ErrorMessages

            private const string _FunctionNameConnectionManagerTool = "ConnectionManagerTool";

            private const string _ParameterNameServiceTools       = "serviceTools";
            private const string _ParameterNameConfigurationId    = "configurationId";

            private const string _ErrorMsgParameterCanNotBeNull      = "{0}-{1} : parameter \"{2}\" can not be null.";

            private const string _ErrorMsgParameterInvalidValue      = "{0}-{1} : parameter \"{2}\" has an invalid value \"{3}\".";
            
            #endregion

            #region Constructeurs

            /// <summary>
            /// The service this tool drives; no constructor checks it for null, and Connect reads
            /// it at once.
            /// </summary>
            private readonly ServiceTools serviceTools;

            /// <summary>
            /// Without lock states hasToLock stays false, so Connect only makes sure the service is
            /// connected until SetLockStates or SetConfigurationIdToLock is called.
            /// </summary>
            public ConnectionManagerTool(ServiceTools serviceTools)
            {
                this.serviceTools = serviceTools;
            }

            /// <summary>
            /// Requests a lock of askedLockStates at the next Connect, on the hosted configuration
            /// since configurationIdToLock stays No.
            /// </summary>
            public ConnectionManagerTool(ServiceTools serviceTools, LockStates askedLockStates)
            {
                this.serviceTools = serviceTools;

                this.askedLockStates = askedLockStates;
                this.hasToLock = true;
            }

            /// <summary>
            /// Also fixes the configuration to lock; passing ConfigurationId.No still falls back to
            /// the hosted configuration when locking.
            /// </summary>
            public ConnectionManagerTool(ServiceTools serviceTools, LockStates askedLockStates, ConfigurationTools.ConfigurationId configurationId)
            {
                this.serviceTools = serviceTools;

                this.askedLockStates = askedLockStates;
                this.configurationIdToLock = configurationId;
                this.hasToLock = true;
            }

            #endregion Constructeurs

            #region AskedLockStates

            /// <summary>
            /// Default request when no lock states are given; it only matters once hasToLock is
            /// set.
            /// </summary>
            private LockStates askedLockStates = LockStates.Read;
            
            /// <summary>
            /// Changing the request while connected relocks at once through LockDevice, and the new
            /// state is kept only if that works; while disconnected it is just stored. Any call
            /// sets hasToLock, but a call with the current value returns false. Example: asked
            /// Read, connected, call with Write: LockDevice runs with Write and, on success,
            /// askedLockStates becomes Write.
            /// </summary>
            public bool SetLockStates(LockStates lockStates)
            {
                bool success = false;

                if(askedLockStates != lockStates)
                {
                    if(this.isConnected == true)
                    {
                        success = this.LockDevice(lockStates, this.configurationIdToLock);
                    }
                    else
                    {
                        success = true;
                    }

                    if(success == true)
                    {
                        this.askedLockStates = lockStates;
                        this.hasToLock = true;
                    }
                }
                else
                {
                    this.hasToLock = true;
                }

                return success;
            }
            
            #endregion AskedLockStates

            #region LockConfigurationId

            private ConfigurationTools.ConfigurationId configurationIdToLock = ConfigurationTools.ConfigurationId.No;

            /// <summary>
            /// Works like SetLockStates for the configuration: ConfigurationId.No and the current
            /// id are both treated as no change, which sets hasToLock and returns false without
            /// updating configurationIdToLock.
            /// </summary>
            public bool SetConfigurationIdToLock(ConfigurationTools.ConfigurationId configurationId)
            {
                bool success = false;

                if(this.configurationIdToLock != configurationId && configurationId != ConfigurationTools.ConfigurationId.No)
                {
                    if(this.isConnected == true)
                    {
                        success = this.LockDevice(this.askedLockStates, configurationId);
                    }
                    else
                    {
                        success = true;
                    }

                    if(success == true)
                    {
                        this.configurationIdToLock = configurationId;
                        this.hasToLock = true;
                    }
                }
                else
                {
                    this.hasToLock = true;
                }

                return success;
            }

            /// <summary>
            /// The configuration this tool actually locked, set by LockDevice on success and reset
            /// to No by every Disconnect call, connected or not.
            /// </summary>
            private ConfigurationTools.ConfigurationId lockedConfigurationId = ConfigurationTools.ConfigurationId.No;
            public ConfigurationTools.ConfigurationId LockedConfigurationId
            {
                get
                {
                    return this.lockedConfigurationId;
                }
            }

            #endregion LockConfigurationId
            
            #region Connexion et Déconnexion
            
            /// <summary>
            /// hasToDisconnect is true only when Connect opened the connection itself, so
            /// Disconnect never closes a connection that was already open.
            /// </summary>
            private bool hasToLock      = false;
            private bool hasToDisconnect = false;

            /// <summary>
            /// This tool's own view of its session, separate from serviceTools.IsConnected.
            /// </summary>
            private bool isConnected = false;
            public bool Connect()
            {
                return this.Connect(this.configurationIdToLock);
            }
            /// <summary>
            /// Returns false and does nothing if this tool is already connected. Otherwise it
            /// clears the undo flags, connects the service only if needed, locks when hasToLock is
            /// set, and on any failure runs Disconnect(true) to roll back whatever part succeeded.
            /// The explicit id overrides configurationIdToLock for this connection only and is not
            /// stored.
            /// </summary>
            public bool Connect(ConfigurationTools.ConfigurationId configurationIdToLockPerso)
            {
                bool success = false;

                if(this.isConnected == false)
                {
                    this.hasToDisconnect = false;
                    this.hasToUnlock = false;
                    this.wasLocked = false;

                    if(this.serviceTools.IsConnected == false)
                    {
                        bool connected = this.serviceTools.Connect();
                        if(connected == true)
                        {
                            this.hasToDisconnect = true;
                        }
                    }

                    if(this.serviceTools.IsConnected == true)
                    {
                        success = true;

                        if(this.hasToLock == true)
                        {
                            success = this.LockDevice(this.askedLockStates, configurationIdToLockPerso);
                        }
                    }

                    // Disconnect(true) skips the isConnected check, which is still false here, so
                    // the connection or lock just made is released.
                    if(success == false)
                    {
                        this.Disconnect(true);
                    }

                    this.isConnected = success;
                }

                return success;
            }

            /// <summary>
            /// Undoes the lock first, then the connection, combining results with &amp;=.
            /// hasToUnlock is checked before wasLocked, so once this tool took a fresh lock it
            /// unlocks even if a later relock went through the widening branch. The flags are not
            /// cleared here; the next Connect clears them.
            /// </summary>
            private bool Disconnect(bool skipConnectCheck)
            {
                bool success = false;

                if(this.isConnected == true || skipConnectCheck == true)
                {
                    success = true;

                    if(this.hasToUnlock == true)
                    {
                        bool unlocked = this.serviceTools.UnlockDevice();
                        success &= unlocked;
                    }
                    else if(this.wasLocked == true)
                    {
                        bool hasReLocked = this.serviceTools.LockDevice(this.lockStatesBackup, this.lockedConfigurationIdBackup);
                        success &= hasReLocked;
                    }

                    if(this.hasToDisconnect == true)
                    {
                        bool disconnected = this.serviceTools.Disconnect();
                        success &= disconnected;
                    }

                    this.isConnected = false;
                }

                this.lockedConfigurationId = ConfigurationTools.ConfigurationId.No;

                return success;
            }

            /// <summary>
            /// When this tool is not connected it returns false and only resets
            /// LockedConfigurationId.
            /// </summary>
            public bool Disconnect()
            {
                return this.Disconnect(false);
            }

            /// <summary>
            /// Backups of the lock status and hosted configuration found when an existing lock was
            /// widened; Disconnect hands them back to serviceTools.LockDevice.
            /// </summary>
            private LockStates lockStatesBackup = LockStates.Read;
            private bool hasToUnlock    = false;
            private bool wasLocked      = false;
            private ConfigurationTools.ConfigurationId lockedConfigurationIdBackup = ConfigurationTools.ConfigurationId.No;

            /// <summary>
            /// Treats ConfigurationId.No as the hosted configuration. With no lock id on the
            /// service it takes a fresh lock and marks hasToUnlock; otherwise it saves the current
            /// lock status and hosted configuration, locks with the bitwise OR of that status and
            /// the request so the existing lock is widened rather than replaced, and marks
            /// wasLocked.
            /// </summary>
            private bool LockDevice(LockStates lockStates, ConfigurationTools.ConfigurationId configurationId)
            {
                bool success = false;

                // Cleared on each call so that a fresh lock never leaves backups from an earlier
                // widening in place.
                this.lockStatesBackup = LockStates.Read;
                this.lockedConfigurationIdBackup = ConfigurationTools.ConfigurationId.No;

                if(configurationId == ConfigurationTools.ConfigurationId.No)
                {
                    configurationId = serviceTools.HostedConfiguration;
                }

                if(this.serviceTools.UntypedLockId == null)
                {
                    bool hasLockDevice = this.serviceTools.LockDevice(lockStates, configurationId);
                    if(hasLockDevice == true)
                    {
                        this.hasToUnlock = true;
                        success = true;
                    }
                }
                else
                {
                    this.lockStatesBackup = this.serviceTools.GetLockDeviceStatus();
                    this.lockedConfigurationIdBackup = this.serviceTools.HostedConfiguration;

                    bool hasLockDevice = this.serviceTools.LockDevice(this.lockStatesBackup | lockStates, configurationId);
                    if(hasLockDevice == true)
                    {
                        this.wasLocked = true;
                        success = true;
                    }
                }

                if(success == true)
                {
                    this.lockedConfigurationId = configurationId;
                }

                return success;
            }
            #endregion Connexion et Déconnexion
        }

        #endregion ConnectionManagerTool

        #endregion
 
        #region ConfigurationTools

        public abstract bool DownloadParameterValue(IParameter parameter, string valueString, IDataType valueDataType);

        /// <summary>
        /// Takes the data type from the Value attribute and returns false without calling the
        /// abstract overload when that attribute is missing; parameter must be non-null, as
        /// GetAttribute is called on it directly.
        /// </summary>
        public bool DownloadParameterValue(IParameter parameter, string valueString)
        {
            bool success = false;

            IAttribute valueAttribute = parameter.GetAttribute(_ValueAttributeId);
            if ( valueAttribute != null )
            {
                success = this.DownloadParameterValue(parameter, valueString, valueAttribute.DataType);
            }
            
            return success;
        }
        
        /// <summary>
        /// Sends the parameter's current local value: the Value attribute's string form goes to
        /// DownloadParameterValue, the opposite direction of UploadParameter.
        /// </summary>
        public bool DownloadParameter(IParameter parameter)
        {
            bool success = false;
            IAttribute valueAttribute = parameter.GetAttribute(_ValueAttributeId);
            if ( valueAttribute != null )
            {
                string valueString = valueAttribute.AsString();
                success = this.DownloadParameterValue(parameter, valueString);
            }
            
            return success;
        }

        /// <summary>
        /// Returns 0 both for a null parameter and for a missing mbAddress attribute. The cast
        /// unboxes, so the attribute object must be a boxed ushort; any other boxed type, even an
        /// int, throws InvalidCastException.
        /// </summary>
        public ushort GetModbusAddress(IParameter parameter)
        {
            ushort modbusAddress = 0;
            
            if ( parameter != null )
            {
                #region Récupération de l'attribut ModbusAddress

                IAttribute addressAttribute = parameter.GetAttribute(_ModbusAddressAttributeId);
                
                if ( addressAttribute != null )
                {
                    modbusAddress = (ushort)addressAttribute.AsObject();
                }

                #endregion
            }

            return modbusAddress;
        }

        #endregion

        #region Etats de communication

        /// <summary>
        /// Abstract check of the link; CheckAndSetCommunicationLoss turns a true result into the
        /// stored loss flag.
        /// </summary>
        public abstract bool CheckCommunicationLoss();

        /// <summary>
        /// Reads the loss flag through the fixed-key static state; false when that state cannot be
        /// obtained.
        /// </summary>
        public static bool _GetGlobalCommunicationLoss(IKernel kernel)
        {
            bool hasCommunicationLoss = false;

            CommunicationStateData globalCommunicationData = ServiceTools._GetGlobalCommunicationData(kernel);
            if ( globalCommunicationData != null )
            {
                hasCommunicationLoss = globalCommunicationData.HasCommunicationLoss;
            }

            return hasCommunicationLoss;
        }
        /// <summary>
        /// Is there a global communication loss
        /// </summary>
        public bool HasGlobalCommunicationLoss
        {
            // Uses the instance state, which follows GlobalCommunicationDataId, and reads false
            // when it cannot be obtained.
            get
            {
                bool hasCommunicationLoss = false;

                this.globalCommunicationData = this.GetGlobalCommunicationData();

                if ( globalCommunicationData != null)
                {
                    hasCommunicationLoss = globalCommunicationData.HasCommunicationLoss;
                }
                
                return hasCommunicationLoss;
            }
        }
        #endregion

        #region autoDisconnect sur perte de communication globale

        /// <summary>
        /// The backing field starts false, matching _GlobalCommunicationLossAutoDisconnectDefault.
        /// </summary>
        private bool globalCommunicationLossAutoDisconnect;
        public bool GlobalCommunicationLossAutoDisconnect
        {
            get
            {
                return this.globalCommunicationLossAutoDisconnect;
            }
            // Setting the current value does nothing. A change subscribes or unsubscribes
            // immediately only while connected; while disconnected the next Connect subscribes if
            // the value is true, and Disconnect always unsubscribes.
            set
            {
                if ( value != this.globalCommunicationLossAutoDisconnect )
                {
                    this.globalCommunicationLossAutoDisconnect = value;

                    if ( this.IsConnected == true )
                    {
                        if ( this.globalCommunicationLossAutoDisconnect == true )
                        {
                            this.SubscribeAutoDisconnectToGlobalCommunicationLoss();
                        }
                        else
                        {
                            this.UnsubscribeAutoDisconnectFromGlobalCommunicationLoss();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// hasAutoDisconnectSubscription keeps the handler from being added twice, since both
        /// Connect and the property setter call this.
        /// </summary>
        protected void SubscribeAutoDisconnectToGlobalCommunicationLoss()
        {
            if ( this.HasAutoDisconnectSubscription == false )
            {
                this.GlobalCommunicationLost += this.GlobalCommunicationLossHandler;
                this.hasAutoDisconnectSubscription = true;
            }
        }

        protected void UnsubscribeAutoDisconnectFromGlobalCommunicationLoss()
        {
            if ( this.HasAutoDisconnectSubscription == true )
            {
                this.GlobalCommunicationLost -= this.GlobalCommunicationLossHandler;
                this.hasAutoDisconnectSubscription = false;
            }
        }
        bool hasAutoDisconnectSubscription;
        protected bool HasAutoDisconnectSubscription
        {
            get
            {
                return this.hasAutoDisconnectSubscription;
            }
        }

        /// <summary>
        /// Runs when the state object raises communicationLost; under lockObject it unlocks a
        /// locked device before disconnecting, so UnlockDevice runs while the connection is still
        /// open.
        /// </summary>
        protected virtual void GlobalCommunicationLossHandler()
        {
            lock ( this.lockObject )
            {
                if ( this.deviceIsLocked == true )
                {
                    this.UnlockDevice();
                }

                if ( this.IsConnected == true )
                {
                    this.Disconnect();
                }
            }
        }

        #endregion

        #region GlobalCommunicationLostEventHandler

        /// <summary>
        /// The custom accessors forward to the communicationLost event of the
        /// CommunicationStateData, so handlers are kept on that object and not on this instance;
        /// null handlers and an unavailable state object are ignored without logging.
        /// </summary>
        public event CommunicationStateData.CommunicationLossDelegate GlobalCommunicationLost
        {
            add
            {
                if ( value != null )
                {
                    this.globalCommunicationData = this.GetGlobalCommunicationData();
                    if ( this.globalCommunicationData != null )
                    {
                        this.globalCommunicationData.communicationLost += value;
                    }
                }
            }
            remove
            {
                if ( value != null )
                {
                    this.globalCommunicationData = this.GetGlobalCommunicationData();
                    if ( this.globalCommunicationData != null )
                    {
                        this.globalCommunicationData.communicationLost -= value;
                    }
                }
            }
        }
        #endregion

        #region _SubscribeToGlobalCommunicationLoss and _UnsubscribeFromGlobalCommunicationLoss


        /// <summary>
        /// Static subscription on the fixed-key state: true only when a non-null handler was
        /// attached; a null handler is logged, while an unavailable state only gives false.
        /// </summary>
        public static bool _SubscribeToGlobalCommunicationLoss(IKernel kernel, CommunicationStateData.CommunicationLossDelegate handler)
        {
            bool success = false;

            if ( handler != null )
            {
                CommunicationStateData globalCommunicationData = ServiceTools._GetGlobalCommunicationData(kernel);
                if ( globalCommunicationData != null )
                {
                    globalCommunicationData.communicationLost += handler;
                    success = true;
                }
            }
            else
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(ServiceTools).FullName, _FunctionNameSubscribeToGlobalCommunicationLoss, _ParameterNameHandler);

                var communicationDebugLogger = LogManager.GetLogger(_DtmDriveCommunicationDebugLoggerId);
                if ( communicationDebugLogger.IsErrorEnabled )
                {
                    communicationDebugLogger.Error(message);
                }
            }

            return success;
        }

        /// <summary>
        /// Mirrors _SubscribeToGlobalCommunicationLoss with -=; removing a handler that was never
        /// attached is a delegate no-op and still returns true.
        /// </summary>
        public static bool _UnsubscribeFromGlobalCommunicationLoss(IKernel kernel, CommunicationStateData.CommunicationLossDelegate handler)
        {
            bool success = false;

            if ( handler != null )
            {
                CommunicationStateData globalCommunicationData = ServiceTools._GetGlobalCommunicationData(kernel);
                if ( globalCommunicationData != null )
                {
                    globalCommunicationData.communicationLost -= handler;
                    success = true;
                }
            }
            else
            {
                string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(ServiceTools).FullName, _FunctionNameUnsubscribeFromGlobalCommunicationLoss, _ParameterNameHandler);

                var communicationDebugLogger = LogManager.GetLogger(_DtmDriveCommunicationDebugLoggerId);
                if ( communicationDebugLogger.IsErrorEnabled )
                {
                    communicationDebugLogger.Error(message);
                }
            }

            return success;
        }
        #endregion

        #region _SetGlobalCommunicationLoss and _ResetGlobalCommunicationLoss
        
        /// <summary>
        /// Asks the subclass whether the link is lost and, if so, sets the stored loss flag; it
        /// only ever sets the flag, leaving clearing to the reset methods.
        /// </summary>
        protected bool CheckAndSetCommunicationLoss()
        {
            bool isNotCommunicating = this.CheckCommunicationLoss();
            if ( isNotCommunicating == true )
            {
                this.globalCommunicationData = this.GetGlobalCommunicationData();
                if ( this.globalCommunicationData != null )
                {
                    this.globalCommunicationData.HasCommunicationLoss = true;
                }
            }

            return isNotCommunicating;
        }
        
        /// <summary>
        /// Sets the flag without any check and returns true even when no state object is available.
        /// </summary>
        protected bool SetCommunicationLoss()
        {
            this.globalCommunicationData = this.GetGlobalCommunicationData();
            if ( this.globalCommunicationData != null )
            {
                this.globalCommunicationData.HasCommunicationLoss = true;
            }

            return true;
        }
        
        /// <summary>
        /// Clears the flag in the fixed-key state; the instance ResetGlobalCommunicationLoss clears
        /// the one under GlobalCommunicationDataId.
        /// </summary>
        public static void _ResetGlobalCommunicationLoss(IKernel kernel)
        {
            CommunicationStateData globalCommunicationData = ServiceTools._GetGlobalCommunicationData(kernel);
            if ( globalCommunicationData != null )
            {
                globalCommunicationData.HasCommunicationLoss = false;
            }
        }
        
        public void ResetGlobalCommunicationLoss()
        {
            this.globalCommunicationData = this.GetGlobalCommunicationData();
            if ( this.globalCommunicationData != null )
            {
                this.globalCommunicationData.HasCommunicationLoss = false;
            }
        }

        /// <summary>
        /// Delegates to ResetGlobalCommunicationLoss with no extra condition.
        /// </summary>
        protected void AutoResetGlobalCommunicationLoss()
        {
            this.ResetGlobalCommunicationLoss();
        }

        #endregion _SetGlobalCommunicationLoss and _ResetGlobalCommunicationLoss

        #region AutoReset de la perte de communication

        /// <summary>
        /// Reads CommunicationLossAutoReset from the fixed-key state; false when the state is
        /// unavailable.
        /// </summary>
        public static bool _GetGlobalCommunicationLossAutoReset(IKernel kernel)
        {
            bool autoReset = false;

            CommunicationStateData globalCommunicationData = ServiceTools._GetGlobalCommunicationData(kernel);
            if ( globalCommunicationData != null )
            {
                autoReset = globalCommunicationData.CommunicationLossAutoReset;
            }

            return autoReset;
        }
        
        /// <summary>
        /// Returns false and stores nothing when the state is unavailable.
        /// </summary>
        public static bool _SetGlobalCommunicationLossAutoReset(IKernel kernel, bool autoReset)
        {
            bool success = false;

            CommunicationStateData globalCommunicationData = ServiceTools._GetGlobalCommunicationData(kernel);
            if ( globalCommunicationData != null )
            {
                globalCommunicationData.CommunicationLossAutoReset = autoReset;
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Instance view of the same setting under GlobalCommunicationDataId; reading gives false
        /// and writing is dropped when the state is unavailable.
        /// </summary>
        public bool GlobalCommunicationLossAutoReset
        {
            get
            {
                bool autoReset = false;

                this.globalCommunicationData = this.GetGlobalCommunicationData();
                
                if ( this.globalCommunicationData != null )
                {
                    autoReset = this.globalCommunicationData.CommunicationLossAutoReset;
                }

                return autoReset;
            }
            set
            {
                this.globalCommunicationData = this.GetGlobalCommunicationData();
                
                if ( this.globalCommunicationData != null )
                {
                    this.globalCommunicationData.CommunicationLossAutoReset = value;
                }
            }
        }
        #endregion AutoReset de la perte de communication
        
        #region Inhibate GP update
        /// <summary>
        /// Resolves the drive parameter-manager brick by formatting _ParameterManagerBrickPath with
        /// the kernel's domain id; any exception, including one from a null kernel, is swallowed
        /// and yields null, as does a brick that is not a Ps2ParametersManagerBrick.
        /// </summary>
        public Ps2ParametersManagerBrick Ps2PM
        {
            get
            {
                ParametersManagerBrick pmDrive = null; 

                try
                {
                    pmDrive = this.kernel.ElementsProvider.GetElement<ParametersManagerBrick>(string.Format(_ParameterManagerBrickPath, kernel.DomainId));
                }
                catch {}

                return pmDrive as Ps2ParametersManagerBrick;

            }
        }

        /// <summary>
        /// Protected, so subclasses can raise it around their own value changes the way
        /// UploadParameter does.
        /// </summary>
        protected bool inhibateGPUpdate = false;
        bool IGPInhibateGPUpdate.InhibateGPUpdate
        {
            get
            {                
                return this.inhibateGPUpdate;
            }
        }

        /// <summary>
        /// Never assigned in this class; it stays null until a subclass sets it and is exposed only
        /// through IGPInhibateGPUpdate.ConfId.
        /// </summary>
        protected Ps2ParametersManagerBrick.eConfId? confId = null;
        Ps2ParametersManagerBrick.eConfId? IGPInhibateGPUpdate.ConfId
        {
            get
            {
                return this.confId;
            }
        }

        #endregion


        #region Calcul de l'avancement de la transfert des parametres
        
        /// <summary>
        /// Tracks transfer progress as a current and total pair and reports a percentage each time
        /// either is set, either as an OnProgress XML event through the kernel's services manager
        /// or by writing the status-bar attribute directly.
        /// </summary>
        public class ProgressIndicator
        {
            private IDeviceBrick device;

            private string transferGroupId;

            private string progressTitle;

            private IKernel kernel;

            /// <summary>
            /// Both progressions count parameters; numberOfGroups is filled only for the drive
            /// device, by ComputeTotalProgression.
            /// </summary>
            private uint totalProgression;
            private uint currentProgression;
            private uint numberOfGroups;

            private readonly uint nbConf = 1;
                        
            private readonly bool useFdtProgressIndicator = true;

            private const string _ProgressXmlElementName             = "OnProgress";
            private const string _ProgressPercentAttributeName         = "percent";
            private const string _ProgressTitleAttributeName         = "title";
            private const ushort _ProgressionMaximumPercentage        = 100;

            private const uint _NullProgression = 0;
            private readonly XmlElement onProgressElement;
            private readonly XmlDocument progressDocument;

            /// <summary>
            /// Constructeur
            /// </summary>
            /// <param name="device">device en cours de traitement</param>
            /// <param name="transferGroupId">groupe d'Id à prendre en compte pour le transfert</param>
            /// <param name="nbConf">Nombre de configurations pour lesquelles le device a été paramétré</param>
            /// <param name="computeTotalProgression">indique si la progression doit immédiatement être calculée</param>
            /// <param name="useFdtProgressIndicator">Précise si on doit utiliser le progress dans FDT ou pas</param>
            /// <param name="title">Titre du message de progression</param>
            public ProgressIndicator(IDeviceBrick device, string transferGroupId, uint nbConf, bool computeTotalProgression, bool useFdtProgressIndicator, string title )
            {
                // The XML document and its single OnProgress element with title and percent
                // attributes are built once and reused; NotifyProgress only rewrites the two
                // values.
                if (useFdtProgressIndicator == true)
                {
                    this.progressDocument = new XmlDocument();

                    this.onProgressElement = this.progressDocument.CreateElement(_ProgressXmlElementName);
                    this.progressDocument.AppendChild(this.onProgressElement);

                    XmlAttribute titleAttrib = this.progressDocument.CreateAttribute(_ProgressTitleAttributeName);
                    this.onProgressElement.Attributes.Append(titleAttrib);

                    XmlAttribute percentAttrib = this.progressDocument.CreateAttribute(_ProgressPercentAttributeName);
                    this.onProgressElement.Attributes.Append(percentAttrib);
                }

                this.device = device;
                this.transferGroupId = transferGroupId;
                this.nbConf = nbConf;
                this.kernel = device.Kernel;
                this.useFdtProgressIndicator = useFdtProgressIndicator;
                this.progressTitle = title;
                // With computeTotalProgression false both progressions stay 0 until the caller
                // sets them.
                if (computeTotalProgression == true)
                {
                    this.ComputeTotalProgression();
                }
            }

            /// <summary>
            /// Progression totale
            /// </summary>
            public uint TotalProgression
            {
                get
                {
                    return this.totalProgression;
                }
                // Every assignment, even of the same value, sends a notification.
                set
                {
                    this.totalProgression = value;
                    this.NotifyProgress(progressTitle);
                }
            }

            /// <summary>
            /// Progression en cours
            /// </summary>
            public uint CurrentProgression
            {
                get
                {
                    return this.currentProgression;
                }
                set
                {
                    this.currentProgression = value;
                    this.NotifyProgress(progressTitle);
                }
            }

            /// <summary>
            /// Fait avancer la barre de progression dune étape
            /// </summary>
            public void MoveOneStep(int nbParameters)
            {
                // Advances by a parameter count; the int is cast to uint before adding.
                this.CurrentProgression += (uint)nbParameters;
            }

            /// <summary>
            /// Advances by 1310 divided by numberOfGroups with integer division, so it relies on
            /// ComputeTotalProgression having set numberOfGroups for the drive device. Example: 10
            /// groups advance 131 per step.
            /// </summary>
            public void MoveOneStep()
            {
                this.CurrentProgression += 1310u / numberOfGroups;
            }

            /// <summary>
            /// Permet d'indiquer l'avancement via la barre de progression en bas à droite de la fenêtre principale dtm
            /// Ce quel est dangeureux, car ce code accède directement à la représentation sans en cacher les détails.
            /// </summary>
            /// <param name="progressionPercentage"></param>
            /// <param name="kernel"></param>
            public static void _SetStatusProgressBarIndicator(ushort progressionPercentage, IKernel kernel)
            {
                // The path is the domain id followed by the two fixed path constants; the
                // attribute must resolve, since the result is used without a null check, and the
                // change is made with a null source.
                string statusBarValuePath = kernel.DomainId + _ExtraDataPath + _ProgressBarValuePath;
                IAttribute progressValue = ElementPath.GetAttribute(statusBarValuePath, kernel);
                progressValue.ChangeFrom(null, progressionPercentage);
            }

            /// <summary>
            /// Id Path vers la najette de progression dans FDT
            /// </summary>
            private const string _ExtraDataPath           = "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            private const string _ProgressBarValuePath      = "|MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value";
            
            /// <summary>
            /// Cache la barre de progression
            /// </summary>
            public static void _HideStatusProgressBar(IKernel kernel)
            {
                // Writing 0 hides the bar.
                _SetStatusProgressBarIndicator((ushort)_NullProgression, kernel);
            }

            /// <summary>
            /// Adds the GetParameters count of the group named transferGroupId in each model of the
            /// device; models without that group add nothing.
            /// </summary>
            private uint GetNumberOfParametersToTransfer(IDeviceBrick device)
            {
                IParametersManagerPort parameterManager = device.ParametersManager;
                IList<IModel> modelsList = parameterManager.GetModels();
                IGroup transferGroup;
                uint numberOfParametersToTransfer = 0;
                foreach (IModel model in modelsList)
                {
                    transferGroup = model.GetGroup(this.transferGroupId);
                    if (transferGroup != null)
                    {
                        numberOfParametersToTransfer += (uint)transferGroup.GetParameters().Count;
                    }
                }

                return numberOfParametersToTransfer;
            }

            /// <summary>
            /// Same walk as GetNumberOfParametersToTransfer, but counts the transfer group's
            /// GetSubgroups.
            /// </summary>
            private uint GetNumberOfGroupsToTransfer(IDeviceBrick device)
            {
                IParametersManagerPort parameterManager = device.ParametersManager;
                IList<IModel> modelsList = parameterManager.GetModels();
                IGroup transferGroup;
                uint numberOfGroupsToTransfer = 0;
                foreach (IModel model in modelsList)
                {
                    transferGroup = model.GetGroup(this.transferGroupId);
                    if (transferGroup != null)
                    {
                        numberOfGroupsToTransfer += (uint)transferGroup.GetSubgroups().Count;
                    }
                }

                return numberOfGroupsToTransfer;
            }

            /// <summary>
            /// Starts the total at nbConf times _NbParamDriveApprox, then adds each sub-device's
            /// transfer-group parameter count in the order of SubDevices.Values, setting current to
            /// the running total when it reaches this device so earlier devices count as done.
            /// Example: nbConf 1, sub-devices A with 200 and B with 300, device B: current 1500,
            /// total 1800, 83 percent. For the drive itself current starts at 0 unless it is also
            /// among its own sub-devices.
            /// </summary>
            private void ComputeTotalProgression()
            {
                IDeviceBrick ctrlDevice = null;
                uint totalProgression = nbConf*_NbParamDriveApprox;
                if (this.device.SlotId == _DriveDeviceName)
                {
                    ctrlDevice = this.device;
                    numberOfGroups = GetNumberOfGroupsToTransfer(ctrlDevice);
                    this.currentProgression = 0;
                }
                else
                {
                    // A non-drive device is measured against its parent's sub-devices, so it must
                    // have a parent.
                    ctrlDevice = this.device.ParentDevice;
                }
                
                foreach (IDeviceBrick subDevice in ctrlDevice.SubDevices.Values)
                {
                    if (this.device == subDevice)
                    {
                        this.currentProgression = totalProgression;
                    }

                    totalProgression += GetNumberOfParametersToTransfer(subDevice);
                }

                // Set through the property so one notification goes out with both final values;
                // current was written to the field without notifying.
                this.TotalProgression = totalProgression;
            }

            /// <summary>
            /// Gives 0 when current is 0, 100 when current reaches or passes the total, which also
            /// covers a total of 0, and an integer percent otherwise, as 1500 of 1800 gives 83.
            /// </summary>
            private void NotifyProgress(string title)
            {
                ushort percent = 0;
                if (this.currentProgression == 0)
                {
                    percent = 0;
                }
                else if (this.currentProgression >= this.TotalProgression)
                {
                    percent = _ProgressionMaximumPercentage;
                }
                else
                {
                    percent = (ushort)((this.currentProgression * _ProgressionMaximumPercentage) / this.TotalProgression);

                }
            
                // In FDT mode the event carries the document's InnerXml, an OnProgress element
                // with title and percent attributes; otherwise the status-bar attribute is set
                // directly.
                if (useFdtProgressIndicator == true)
                {
                    this.onProgressElement.Attributes[_ProgressTitleAttributeName].Value = title;
                    this.onProgressElement.Attributes[_ProgressPercentAttributeName].Value = percent.ToString(CultureInfo.InvariantCulture);
                    this.kernel.ServicesManager.NotifyEvent( _ProgressXmlElementName, this.progressDocument.InnerXml);
                }
                else
                {
                    _SetStatusProgressBarIndicator(percent, kernel);
                }
            }
        }
        #endregion

        /// <summary>
        /// Lets the host signal a stop; ServiceTools.HasToStopDataTransfer reads it when a context
        /// was given.
        /// </summary>
        public interface IExternalContext
        {
            bool HasToStopDataTransfer
            {
                get;
            }
        }
        /// <summary>
        /// Word sizes compared with ParametersManagerTools._GetDataWordSize in the hex conversions:
        /// anything above _DataSizeShort is handled as 32 bits, everything else as 16.
        /// </summary>
        public const ushort _DataSizeUnknown = 0;
        public const ushort _DataSizeLong = 2;
        public const ushort _DataSizeShort = 1;

        /// <summary>
        /// Logger name shared by the instance logger and the static subscribe helpers.
        /// </summary>
        public const string _DtmDriveCommunicationDebugLoggerId = "Dtm.Drive.Communication";
        
        /// <summary>
        /// Attribute read by GetModbusAddress.
        /// </summary>
        private const string _ModbusAddressAttributeId = "mbAddress";
        /// <summary>
        /// X8 pads to eight uppercase hex digits and X4 to four; X formatting only sets a minimum
        /// width, so longer values are not cut.
        /// </summary>
        private const string _IntegerHexadecimalStringFormat = "X8";//8
        private const string _ShortHexadecimalStringFormat = "X4";//4
        private const string _ParameterFunctionAttributeId = "Function";
        private const string _ParameterFunctionIndexAttributeId = "FunctionIndex";
        /// <summary>
        /// {0} takes kernel.DomainId in Ps2PM.
        /// </summary>
        private const string _ParameterManagerBrickPath = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel";
        /// <summary>
        /// Every DtmStorage result is read from this index of the returned array.
        /// </summary>
        private const int _ResultDtmStorageServiceReturnIndex = 0;
        /// <summary>
        /// Initial auto-disconnect setting assigned by the constructor.
        /// </summary>
        public const bool _GlobalCommunicationLossAutoDisconnectDefault = false;

        /// <summary>
        /// Per-configuration base added to the total by ComputeTotalProgression before the
        /// sub-device counts.
        /// </summary>
        public const int _NbParamDriveApprox = 1300;



    }

}
