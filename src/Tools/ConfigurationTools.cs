/*
 * Converts between drive configuration numbers, the ConfigurationId enum and Ps2 parameters
 * manager configuration ids. It also reads or saves configuration state, either from values held
 * in a parameters manager or by talking to the drive through ServiceTools. Local reads take each
 * parameter's default value attribute. Drive reads open a ConnectionManagerTool, read CNFS, CNF1,
 * CNF2, CHM or CMI, and disconnect in a finally block once connected. Both paths decode raw values
 * through _GetActiveConfiguration(ushort) and _GetConfigurationMode(ushort, ushort, ushort), so
 * they share one set of decoding rules. Most failures are logged to one log4net logger and
 * reported as No, Unknown or false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using log4net;


namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
    {
    #region class ConfigurationTools
    /// <summary>
    /// Holds only static methods and constants, so no state is kept between calls. Each call works
    /// on the ServiceTools or parameters manager it is given.
    /// </summary>
    public class ConfigurationTools
        {
        #region Constants

        // Functions identifiers.
        private const string _FunctionNameGetConfigurationMode = "_GetConfigurationMode";
        /// <summary>
        /// These function names fill the {1} slot of the message formats below, next to the type's
        /// full name in {0}, so each log line tells which method produced it.
        /// </summary>
        private const string _FunctionNameGetActiveConfiguration = "_GetActiveConfiguration";
        private const string _FunctionNameGetLocalActiveConfiguration = "_GetLocalActiveConfiguration";
        private const string _FunctionNameSaveCurrentConfigurationInEeprom = "_SaveCurrentConfigurationInEeprom";
        private const string _FunctionNameSaveConfigurationInEeprom = "_SaveConfigurationInEeprom";
        private const string _FunctionNameConvertDriveToPmConfiguration = "_ConvertDriveToPmConfiguration";
        private const string _FunctionNameConvertNumberToDriveConfiguration = "_ConvertNumberToDriveConfiguration";
        private const string _FunctionNameConvertDriveToNumberConfiguration = "_ConvertDriveToNumberConfiguration";
        private const string _FunctionNameGetDriveActiveConfiguration = "_GetDriveActiveConfiguration";
        private const string _FunctionNameSetDriveActiveConfiguration = "_SetDriveActiveConfiguration";
        private const string _FunctionNameGetDriveConfigurationMode = "_GetDriveConfigurationMode";
        private const string _FunctionNameGetLocalConfigurationMode = "_GetLocalConfigurationMode";

        // Parameters identifiers.
        private const string _ParameterNameServiceTools = "serviceTools";
        /// <summary>
        /// These argument names fill the {2} slot of the null-argument message, so the log names
        /// which argument was missing; several can be logged for one call.
        /// </summary>
        private const string _ParameterNameParametersManager = "parametersManager";
        private const string _ParameterNameCnfsParameter = "cnfsParameter";
        private const string _ParameterNameCnf1Parameter = "cnf1Parameter";
        private const string _ParameterNameCnf2Parameter = "cnf2Parameter";
        private const string _ParameterNameChmParameter = "chmParameter";

        // Messages identifiers.
        private const string _ErrorMsgParameterCanNotBeNull = "{0}-{1} : error : parameter \"{2}\" can not be null.";
        /// <summary>
        /// Each format takes the type's full name as {0} and a function name as {1}. Where present,
        /// {2} takes a parameter id, a raw value or a path. Most are formatted with the invariant
        /// culture.
        /// </summary>
        private const string _ErrorMsgCanNotGetParameterValue = "{0}-{1} : error : can not get the value of the parameter \"{2}\".";
        private const string _ErrorMsgCanNotConvertDriveToPmConfiguration = "{0}-{1} : error : can not convert the drive configuration \"{2}\" to a parameters manager configuration.";
        private const string _ErrorMsgCanNotConvertNumberToPmConfiguration = "{0}-{1} : error : can not convert the configuration number \"{2}\" to a parameters manager configuration.";
        private const string _ErrorMsgCanNotConvertNumberToDriveConfiguration = "{0}-{1} : error : can not convert the configuration number \"{2}\" to a drive configuration.";
        private const string _ErrorMsgCanNotConvertDriveToNumberConfiguration = "{0}-{1} : error : can not convert the drive configuration \"{2}\" to a configuration number.";
        private const string _WarningMsgCanNotGetEepromExclusiveAccess = "{0}-{1} : warning : can not get the eeprom exclusive access.";
        private const string _WarningMsgEepromAccessAlreadyRunning = "{0}-{1} : warning : an eeprom access is already running.";
        private const string _WarningMsgCanNotGetParameter = "{0}-{1} : warning : can not get parameter \"{2}\".";
        private const string _ErrorMsgCanNotConvertCnfsValueToConfigurationId = "{0}-{1} : error : can not convert CNFS value \"{2}\" to a configuration id.";
        private const string _InformationMsgTryToSwitchToConfiguration = "{0}-{1} : information : try to switch drive to configuration \"{2}\".";

        // Functions values.
        public const string _ConfigurationParametersOwnerModelId = "DeviceParameters";
        /// <summary>
        /// The model id and this configuration id form the prefix of every parameters manager path
        /// below, so all parameters are looked up in the RAM configuration of the DeviceParameters
        /// model.
        /// </summary>
        public const string _ConfigurationParametersOwnerConfigurationId = "RAM";
        public const string _Cnf1ParameterId = "CNF1";
        /// <summary>
        /// The concatenation gives "MDL#DeviceParameters|CFG#RAM|PRM#CNF1". The CNF2, CHM, CNFS and
        /// CMI paths follow the same pattern and are resolved with GetElement plus an as cast, so a
        /// missing or non-parameter element becomes null.
        /// </summary>
        public const string _Cnf1ParametersManagerPath = "MDL#" + _ConfigurationParametersOwnerModelId + "|CFG#" + _ConfigurationParametersOwnerConfigurationId + "|PRM#" + _Cnf1ParameterId;
        public const string _Cnf2ParameterId = "CNF2";
        public const string _Cnf2ParametersManagerPath = "MDL#" + _ConfigurationParametersOwnerModelId + "|CFG#" + _ConfigurationParametersOwnerConfigurationId + "|PRM#" + _Cnf2ParameterId;
        public const string _ChmParameterId = "CHM";
        public const string _ChmParametersManagerPath = "MDL#" + _ConfigurationParametersOwnerModelId + "|CFG#" + _ConfigurationParametersOwnerConfigurationId + "|PRM#" + _ChmParameterId;
        /// <summary>
        /// CNFS carries the active configuration value that _GetActiveConfiguration decodes,
        /// whether it comes from the local default value or from a drive read.
        /// </summary>
        public const string _CnfsParameterId = "CNFS";
        public const string _CnfsParametersManagerPath = "MDL#" + _ConfigurationParametersOwnerModelId + "|CFG#" + _ConfigurationParametersOwnerConfigurationId + "|PRM#" + _CnfsParameterId;
        /// <summary>
        /// _GetNbConf returns these counts: 0 for an unknown mode, 1 for mono configuration and 3
        /// for either multi configuration mode. The value 0 is also reused as the configuration
        /// number mapped to Option0.
        /// </summary>
        public const uint _NumberOfNoConf = 0x00000000;
        public const uint _NumberOfMonoConf = 0x00000001;
        public const uint _NumberOfMultiConf = 0x00000003;
        /// <summary>
        /// Valid configuration numbers run from 1 to 3. _ConvertNumberToDriveConfiguration rejects
        /// numbers outside this range except 0. _ConvertDriveToNumberConfiguration folds any result
        /// above 3 back to 1.
        /// </summary>
        public const int _FirstConfigurationNumber = 1;
        public const int _LastConfigurationNumber = 3;
        public const int _ConfigurationsCount = 3;
        /// <summary>
        /// Counted in milliseconds, since it is compared with differences of Environment.TickCount.
        /// It limits how long _GetDriveActiveConfiguration keeps polling for a configuration other
        /// than No when waiting is requested.
        /// </summary>
        public const int _WaitForValidConfigurationDefaultTime = 1000;
        private const string _CmiParameterId = "CMI";
        private const string _CmiParametersManagerPath = "MDL#" + _ConfigurationParametersOwnerModelId + "|CFG#" + _ConfigurationParametersOwnerConfigurationId + "|PRM#" + _CmiParameterId;
        /// <summary>
        /// This is bit 1 of CMI. It is ORed into the value read from the drive, so the other bits
        /// are written back as they were read. For example, reading 0x0001 leads to writing 0x0003.
        /// </summary>
        private const ushort _CmiWriteCurrentConfigurationInEepromFlag = 0x0002;
        /// <summary>
        /// These wait times are handed to DriveStatesTools: the first when taking exclusive EEPROM
        /// access, the second each time the code waits for a running EEPROM access to end.
        /// </summary>
        private const int _EepromAccessWaitTime = 2500;
        private const int _EepromAccessRunningEndWaitTime = 2500;
        /// <summary>
        /// This is the name of the single log4net logger that every method here writes to.
        /// </summary>
        public const string _DtmDriveConfigurationDebugLoggerId = "Dtm.Drive.Configuration";

        // Others values.
        protected const ushort _Configuration0Index = 1;
        protected const ushort _Configuration1Index = 2;
        protected const ushort _Configuration2Index = 3;
        /// <summary>
        /// The inner read loop of _GetDriveActiveConfiguration retries a null CNFS read for this
        /// many milliseconds, counted from the start of the call rather than per pass.
        /// </summary>
        protected const int _CommunicationRetryTime = 200;
        /// <summary>
        /// Passed to Thread.Sleep, a zero sleep gives up the rest of the current time slice without
        /// pausing for a fixed time.
        /// </summary>
        protected const int _NullElapsedTime = 0;
        /// <summary>
        /// The expression evaluates to -1, so subtracting it in _ConvertPmToNumberConfiguration
        /// adds one to the parameters manager id's integer value.
        /// </summary>
        protected const int _NumberToPmConfigurationOffset = +1 * -1;
        /// <summary>
        /// Zero, so it adds nothing in the number conversion.
        /// </summary>
        protected const int _NumberToDriveConfigurationOffset = 0;
        #endregion

        #region Enums

        /// <summary>
        /// Represents a device configuration id.
        /// </summary>
        public enum ConfigurationId
            {
            /// <summary>
            /// No configuration.
            /// </summary>
            No = 0,
            /// <summary>
            /// Configuration 0.
            /// </summary>
            Conf0 = 1,
            /// <summary>
            /// Configuration 1.
            /// </summary>
            Conf1 = 1 + 1,
            /// <summary>
            /// Configuration 2.
            /// </summary>
            Conf2 = 2 + 1,
            /// <summary>
            /// Option configuration 0.
            /// </summary>
            Option0 = 3 + 1,
            /// <summary>
            /// RAM configuration.
            /// </summary>
            RAM = 4 + 1
            }

        /// <summary>
        /// Represents a device configuration mode.
        /// </summary>
        public enum ConfigurationMode
            {
            /// <summary>
            /// Configuration mode is unknown.
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// Device is in mono configuration mode.
            /// </summary>
            MonoConf = 1,
            /// <summary>
            /// Device is in multi configuration mode (mono motor).
            /// </summary>
            MultiConf = 2,
            /// <summary>
            /// Device is in multi configuration mode (multi motor).
            /// </summary>
            MultiMotor = 3
            }
        #endregion


        #region Brick Tools

        /// <summary>
        /// Gets active configuration of the device by reading CNFS parameter value.
        /// </summary>
        /// <param name="cnfsValue">CNFS parameter value to convert.</param>
        /// <returns>The active device configuration.</returns>
        public static ConfigurationId _GetActiveConfiguration(ushort cnfsValue)
            {
            // The result starts as No and is returned unchanged only if the conversion below
            // throws.
            ConfigurationId cnfs = ConfigurationId.No;

            try
                {
                // If cnfs fault value.
                if (cnfsValue > _LastConfigurationNumber)
                    {
                    // Any CNFS value above 3 is treated as a fault value and falls back to Conf0.
                    // For example, 7 gives Conf0 rather than No.
                    cnfs = ConfigurationId.Conf0;
                    }
                else
                    {
                    // Values 0 to 3 map directly because the enum numbering matches: 0 is No, 1 is
                    // Conf0, 2 is Conf1 and 3 is Conf2.
                    cnfs = (ConfigurationId)cnfsValue;
                    }
                }
            catch (InvalidCastException)
                {
                // The raw CNFS value is placed in the message, so the log shows what could not be
                // converted.
                string errorMsg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertCnfsValueToConfigurationId, typeof(ConfigurationTools).FullName, _FunctionNameGetActiveConfiguration, cnfsValue);
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    logger.Error(errorMsg);
                    }
                }

            return cnfs;
            }

        /// <summary>
        /// Gets active configuration of the device by reading CNFS parameter value.
        /// </summary>
        /// <param name="cnfsParameter">The CNFS parameter to take the value from.</param>
        /// <returns>The active device configuration.</returns>
        public static ConfigurationId _GetActiveConfiguration(IParameter cnfsParameter)
            {
            // The result stays No when the parameter is null; that case is only logged.
            ConfigurationId cnfs = ConfigurationId.No;

            // Check parameters.
            if (cnfsParameter != null)
                {
                // The value starts at 0 so a failed read below decodes to No through the ushort
                // overload.
                ushort cnfsValue = 0;
                try
                    {
                    // The value comes from the parameter's default value attribute held by the
                    // parameters manager, not from a drive read.
                    IAttribute cnfsValueAttribute = ParametersManagerTools._GetParameterDefaultValueAttribute(cnfsParameter);
                    // Convert.ToUInt16 throws for values outside 0 to 65535 or values that cannot
                    // be converted. The catch below logs the CNFS id and keeps 0.
                    cnfsValue = Convert.ToUInt16(cnfsValueAttribute.AsObject(), CultureInfo.InvariantCulture);
                    }
                catch (Exception)
                    {
                    string errorMsg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotGetParameterValue, typeof(ConfigurationTools).FullName, _FunctionNameGetActiveConfiguration, _CnfsParameterId);
                    LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId).Error(errorMsg);
                    }
                // This runs after a read failure too. An unreadable CNFS therefore yields No,
                // while a readable value above 3 yields Conf0.
                cnfs = _GetActiveConfiguration(cnfsValue);
                }
            else
                {
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameSetDriveActiveConfiguration, _ParameterNameCnfsParameter);
                    }
                }

            return cnfs;
            }

        /// <summary>
        /// Gets the active configuration of the brick by reading local CNFS parameter.
        /// </summary>
        /// <param name="parametersManager">The parameters manager to read parameters from.</param>
        /// <returns>The active brick configuration.</returns>
        public static ConfigurationId _GetLocalActiveConfiguration(IParametersManagerPort parametersManager)
            {
            // The result stays No if the manager is null or CNFS cannot be resolved.
            ConfigurationId cnf = ConfigurationId.No;

            // Check parameters.
            if (parametersManager != null)
                {
                // The as cast gives null when the path is missing or names a non-parameter
                // element. The overload called next then logs and returns No.
                IParameter cnfsParameter = parametersManager.GetElement(_CnfsParametersManagerPath) as IParameter;

                // Get current configuration.
                cnf = _GetActiveConfiguration(cnfsParameter);
                }
            else
                {
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetLocalActiveConfiguration, _ParameterNameCnfsParameter);
                    }
                }

            return cnf;
            }

        #region PS2 Code

        /// <summary>
        /// Gets the active configuration of the brick by reading local CNFS parameter.
        /// </summary>
        /// <param name="parametersManager">The parameters manager to read parameters from.</param>
        /// <returns>The active brick configuration.</returns>
        public static Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId _GetLocalActiveConfiguration(Ps2ParametersManager.Ps2ParametersManagerBrick parametersManager)
            {
            // The result starts as the zero value of eConfId and is returned unchanged when the
            // brick is null. Otherwise the brick's ActiveGPId is returned as is.
            Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId cnf = new Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId();

            // Check parameters.
            if (parametersManager != null)
                {
                // Get current configuration.
                cnf = parametersManager.ActiveGPId;
                }
            else
                {
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetLocalActiveConfiguration, _ParameterNameCnfsParameter);
                    }
                }

            return cnf;
            }

        #endregion
        #endregion

        #region Drive Tools

        /// <summary>
        /// Gets the active drive configuration.
        /// </summary>
        /// <param name="serviceTools">The service tools to use to communicate with the drive.</param>
        /// <param name="parametersManager">The parameters manager to read parameters from.</param>
        /// <returns>The active drive configuration.</returns>
        public static ConfigurationId _GetDriveActiveConfiguration(ServiceTools serviceTools, IParametersManagerPort parametersManager)
            {
            // Reads without waiting for a valid configuration. The outer loop runs once, so the
            // 1000 ms limit passed here has no effect; only the 200 ms inner retry applies.
            return _GetDriveActiveConfiguration(serviceTools, parametersManager, false, _WaitForValidConfigurationDefaultTime);
            }

        /// <summary>
        /// Gets the active drive configuration.
        /// </summary>
        /// <param name="serviceTools">The service tools to use to communicate with the drive.</param>
        /// <param name="parametersManager">The parameters manager to read parameters from.</param>
        /// <returns>The active drive configuration.</returns>
        public static ConfigurationId _GetDriveActiveConfiguration(ServiceTools serviceTools, IParametersManagerPort parametersManager, bool waitForValidConfiguration, int waitForValidConfigurationMaximumTime)
            {
            // Set to 1 only when this method takes the lock itself, and reset after each pass, so
            // the finally block never releases a lock held by another caller.
            int deviceLockedByTool = 0;

            // The result stays No on null arguments, global communication loss, a failed
            // connection, reads that stay null, or a CNFS value of 0.
            ConfigurationId cnf = ConfigurationId.No;

            // Check parameters.
            if (serviceTools != null && parametersManager != null)
                {
                // When communication is already lost, nothing is attempted and No is returned
                // without logging.
                if (!serviceTools.HasGlobalCommunicationLoss)
                    {
                    // The connection is opened here and closed in the finally below, so every call
                    // of this method opens and closes its own connection.
                    ServiceTools.ConnectionManagerTool connectionTool = new ServiceTools.ConnectionManagerTool(serviceTools);
                    bool openStatus = connectionTool.Connect();

                    // If the connection cannot be opened, No is returned without logging, and no
                    // disconnect is attempted.
                    if (openStatus)
                        {
                        try
                            {
                            // CNFS is resolved once before looping, so every retry reads the same
                            // parameter object.
                            IParameter cnfsParameter = parametersManager.GetElement(_CnfsParametersManagerPath) as IParameter;
                            // A null value marks a failed read and keeps the inner retry loop
                            // running.
                            object cnfsValue = null;

                            // Initialize elapsed time counter.
                            int readCnfTickBase = Environment.TickCount;
                            // Both loops measure against the same start tick. The 200 ms inner
                            // limit and the caller's outer limit therefore count from the start of
                            // the call, not from each pass.
                            int elapsedTime = 0;

                            // The outer loop repeats whole read attempts only when
                            // waitForValidConfiguration is set and the last decoded value is still
                            // No. Without waiting, it runs exactly once.
                            do
                                {
                                // For retries...
                                do
                                    {
                                    // Get device configuration parameters by communicating with device.
                                    try
                                        {
                                        // If device is not already locked.
                                        if (!serviceTools.DeviceIsLocked)
                                            {
                                            // Set flag signifying that device has been locked by this tool.
                                            deviceLockedByTool = 1;

                                            // Lock device with correct lock state.
                                            serviceTools.LockDevice(LockStates.Read);
                                            }

                                        // Read cnfs parameter value.
                                        // Communication lost may occur here but will cause the communication timing watchdog to reset all locks and configurations on the Drive side.
                                        cnfsValue = serviceTools.ReadFunction(cnfsParameter);
                                        }
                                    finally
                                        {
                                        // If device is already locked.
                                        if (serviceTools.DeviceIsLocked && deviceLockedByTool == 1)
                                            {
                                            // Unlock device with correct lock state.
                                            serviceTools.UnlockDevice();
                                            }
                                        deviceLockedByTool = 0;
                                        }

                                    // Compute elapsed time since beginning, do not count tick count counter loop time.
                                    elapsedTime = Environment.TickCount - readCnfTickBase;

                                    // Yield CPU to other threads in case of device error to avoid using too much CPU (no sleep()).
                                    if (cnfsValue == null)
                                        {
                                        System.Threading.Thread.Sleep(_NullElapsedTime);
                                        }
                                    }
                                // The inner loop stops on the first non-null value, once more than
                                // 200 ms have passed since the start, or on global communication
                                // loss. For example, if reads keep failing for 250 ms, the loop
                                // ends at the first check past 200 ms. After that point, each
                                // outer pass makes a single read.
                                while
                                (
                                cnfsValue == null && elapsedTime <= _CommunicationRetryTime
                                    // Do not wait/retry while communication is not available
                                    && !serviceTools.HasGlobalCommunicationLoss
                                );

                                // A null value leaves cnf unchanged. With waiting on, the outer
                                // loop then tries again until its own time limit, even when
                                // communication has been lost.
                                if (cnfsValue != null)
                                    {
                                    // Convert device's value to an architecture configuration.
                                    ushort cnfInt = Convert.ToUInt16(cnfsValue, CultureInfo.InvariantCulture);
                                    // A read value of 0 decodes to No, which keeps the outer loop
                                    // going while waiting is on. Values 1 to 3 and any value above
                                    // 3 end it, because the latter decode to Conf0.
                                    cnf = _GetActiveConfiguration(cnfInt);
                                    }
                                }
                            while (waitForValidConfiguration && cnf == ConfigurationId.No && elapsedTime <= waitForValidConfigurationMaximumTime);
                            }
                        finally
                            {
                            // Disconnect connection.
                            connectionTool.Disconnect();
                            }
                        }
                    }
                }
            else
                {
                // Each null argument is logged separately, so one call can produce two messages.
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    if (serviceTools == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetDriveActiveConfiguration, _ParameterNameServiceTools);
                        }
                    if (parametersManager == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetDriveActiveConfiguration, _ParameterNameParametersManager);
                        }
                    }
                }

            return cnf;
            }

        /// <summary>
        /// Converts a peripheral configuration identifier to an architecture configuration identifier.
        /// </summary>
        /// <param name="pmConfiguration">The parameters manager configuration to convert.</param>
        /// <returns>The device configuration that corresponds to the parameters manager identifier.</returns>
        public static ConfigurationId _ConvertPmToDriveConfiguration(Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId pmConfiguration)
            {
            // Any eConfId value other than RAM, Conf0, Conf1 and Conf2 maps to No without being
            // logged.
            ConfigurationId driveConfiguration = ConfigurationId.No;
            switch (pmConfiguration)
                {
                case Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId.RAM:
                    driveConfiguration = ConfigurationId.RAM;
                    break;

                case Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId.Conf0:
                    driveConfiguration = ConfigurationId.Conf0;
                    break;

                case Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId.Conf1:
                    driveConfiguration = ConfigurationId.Conf1;
                    break;

                case Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId.Conf2:
                    driveConfiguration = ConfigurationId.Conf2;
                    break;
                }
            return driveConfiguration;
            }

        /// <summary>
        /// Converts a drive configuration to a parameters manager configuration.
        /// </summary>
        /// <param name="driveConfiguration">The drive configuration to convert.</param>
        /// <returns>The parameters manager configuration that corresponds to the drive configuration.</returns>
        public static Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId _ConvertDriveToPmConfiguration(ConfigurationId driveConfiguration)
            {
            // The result starts at the zero value of eConfId and is returned as is for any drive
            // id without a case below.
            Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId pmConfiguration = 0;
            switch (driveConfiguration)
                {
                case ConfigurationId.Conf0:
                    pmConfiguration = Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId.Conf0;
                    break;

                case ConfigurationId.Conf1:
                    pmConfiguration = Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId.Conf1;
                    break;

                case ConfigurationId.Conf2:
                    pmConfiguration = Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId.Conf2;
                    break;

                // No, Option0 and RAM have no case here. They are logged and the zero value set at
                // the start is returned.
                default:
                    string errorMsg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertDriveToPmConfiguration, typeof(ConfigurationTools).FullName, _FunctionNameConvertDriveToPmConfiguration, driveConfiguration);
                    ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                    if (logger.IsErrorEnabled)
                        {
                        logger.Error(errorMsg);
                        }
                    break;
                }
            return pmConfiguration;
            }

        /// <summary>
        /// Converts a brick configuration id to a configuration number.
        /// </summary>
        /// <param name="configurationId">The brick configuration to convert.</param>
        /// <returns>The number that corresponds to the brick configuration.</returns>
        public static uint _ConvertPmToNumberConfiguration(Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId configurationId)
            {
            // Computes the id's integer value minus -1 plus 0, which is plus one. An id whose
            // value is 0 gives 1, and one whose value is 2 gives 3. The result is not checked
            // against the 1 to 3 range.
            return (uint)((int)configurationId - _NumberToPmConfigurationOffset + _NumberToDriveConfigurationOffset);
            }

        /// <summary>
        /// Converts a configuration number to a drive configuration.
        /// </summary>
        /// <param name="configurationNumber">The configuration number to convert.</param>
        /// <returns>The drive configuration that corresponds to the configuration number.</returns>
        public static ConfigurationId _ConvertNumberToDriveConfiguration(uint configurationNumber)
            {
            // The result stays No for numbers outside 0 to 3.
            ConfigurationId configurationId = ConfigurationId.No;

            // For example, 2 is valid and casts to Conf1, while 4 is invalid and leaves No.
            bool configurationIsValid = (configurationNumber >= _FirstConfigurationNumber) && (configurationNumber <= _LastConfigurationNumber);

            // Configuration 0 is considered as config 1 on the drive side.
            if (configurationNumber == _NumberOfNoConf)
                {
                // The count constant 0 is reused as the number to match here. Rewriting 0 to 1
                // makes 0 and 1 both yield Conf0.
                configurationIsValid = true;
                configurationNumber = _FirstConfigurationNumber;
                }

            if (configurationIsValid)
                {
                // ConfigurationId is fully mapped on the drive and pm configuration number so we can cast directly
                configurationId = (ConfigurationId)configurationNumber;
                }
            else
                {
                // The rejected number is logged as received, because only the valid number 0 is
                // ever rewritten.
                string errorMsg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertNumberToDriveConfiguration, typeof(ConfigurationTools).FullName, _FunctionNameConvertNumberToDriveConfiguration, configurationNumber);
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    logger.Error(errorMsg);
                    }
                }

            return configurationId;
            }

        /// <summary>
        /// Converts a drive configuration to a configuration number.
        /// </summary>
        /// <param name="configurationId">The drive configuration to convert.</param>
        /// <returns>The number that corresponds to the drive configuration.</returns>
        public static uint _ConvertDriveToNumberConfiguration(ConfigurationId configurationId)
            {
            // The number defaults to 1, which is also what No returns after its error is logged.
            uint configurationNumber = _FirstConfigurationNumber;

            // Configuration 0 is considered as config 1 on the drive side.
            if (configurationId == ConfigurationId.No)
                {
                string errorMsg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertDriveToNumberConfiguration, typeof(ConfigurationTools).FullName, _FunctionNameConvertDriveToNumberConfiguration, configurationId);
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    logger.Error(errorMsg);
                    }
                }
            else if (configurationId == ConfigurationId.Option0)
                {
                // Option0 maps to 0. Converting 0 back with _ConvertNumberToDriveConfiguration
                // gives Conf0, not Option0, so this pair does not round-trip.
                configurationNumber = _NumberOfNoConf;
                }
            else
                {
                // ConfigurationId is fully mapped on the drive and pm configuration number so we can cast directly
                configurationNumber = (uint)configurationId;
                }

            // If result not in dtm drive configuration range.
            if (configurationNumber > _LastConfigurationNumber)
                {
                // RAM casts to 5, which is above 3, and is folded to 1 here. Conf0 to Conf2 give 1
                // to 3 unchanged.
                configurationNumber = _FirstConfigurationNumber;
                }

            return configurationNumber;
            }
        #endregion


        #region Brick Configuration Mode Tools
        /// <summary>
        /// Gets device configuration mode from device configuration mode parameters values.
        /// </summary>
        /// <param name="cnf1Value">CNF1 parameter value.</param>
        /// <param name="cnf2Value">CNF2 parameter value.</param>
        /// <param name="chmValue">CHM parameter value.</param>
        /// <returns>The device configuration mode from device configuration mode parameters values.</returns>
        public static ConfigurationMode _GetConfigurationMode(ushort cnf1Value, ushort cnf2Value, ushort chmValue)
            {
            // When both CNF values are 0 the mode is mono configuration, whatever CHM holds. This
            // overload never returns Unknown.
            ConfigurationMode driveConfigurationMode = ConfigurationMode.MonoConf;

            // If any multi configuration.
            if ((cnf1Value > 0) || (cnf2Value > 0))
                {
                // Either CNF value above 0 means multi configuration. For example, CNF1=0, CNF2=2
                // and CHM=0 gives MultiConf.
                driveConfigurationMode = ConfigurationMode.MultiConf;

                // If multi motor.
                if (chmValue == 1)
                    {
                    // Only a CHM value of exactly 1 selects multi motor. CNF1=3 with CHM=1 gives
                    // MultiMotor, while CHM=2 leaves MultiConf.
                    driveConfigurationMode = ConfigurationMode.MultiMotor;
                    }
                }

            return driveConfigurationMode;
            }

        /// <summary>
        /// Gets device configuration mode from device configuration mode parameters.
        /// </summary>
        /// <param name="cnf1Parameter">CNF1 parameter.</param>
        /// <param name="cnf2Parameter">CNF2 parameter.</param>
        /// <param name="chmParameter">CHM parameter.</param>
        /// <returns>The device configuration mode from device configuration mode parameters values.</returns>
        public static ConfigurationMode _GetConfigurationMode(IParameter cnf1Parameter, IParameter cnf2Parameter, IParameter chmParameter)
            {
            // The mode is Unknown only when an argument is null. With all three present, the
            // ushort overload always returns a known mode.
            ConfigurationMode driveConfigurationMode = ConfigurationMode.Unknown;

            // Check parameters.
            if (cnf1Parameter != null && cnf2Parameter != null && chmParameter != null)
                {
                // Each value starts at 0 and stays 0 when its read fails, so an unreadable CNF
                // value counts as no multi configuration. For example, a failing CNF1 with CNF2=0
                // gives MonoConf.
                ushort cnf1Value = 0;
                try
                    {
                    IAttribute cnf1ValueAttribute = ParametersManagerTools._GetParameterDefaultValueAttribute(cnf1Parameter);
                    cnf1Value = Convert.ToUInt16(cnf1ValueAttribute.AsObject(), CultureInfo.InvariantCulture);
                    }
                catch (Exception)
                    {
                    string errorMsg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotGetParameterValue, typeof(ConfigurationTools).FullName, _FunctionNameGetConfigurationMode, _Cnf1ParameterId);
                    LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId).Error(errorMsg);
                    }
                // CNF2 is read and logged independently, so a failure here does not stop the CHM
                // read.
                ushort cnf2Value = 0;
                try
                    {
                    IAttribute cnf2ValueAttribute = ParametersManagerTools._GetParameterDefaultValueAttribute(cnf2Parameter);
                    cnf2Value = Convert.ToUInt16(cnf2ValueAttribute.AsObject(), CultureInfo.InvariantCulture);
                    }
                catch (Exception)
                    {
                    string errorMsg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotGetParameterValue, typeof(ConfigurationTools).FullName, _FunctionNameGetConfigurationMode, _Cnf2ParameterId);
                    LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId).Error(errorMsg);
                    }
                // An unreadable CHM stays 0, which can never select MultiMotor.
                ushort chmValue = 0;
                try
                    {
                    IAttribute chmValueAttribute = ParametersManagerTools._GetParameterDefaultValueAttribute(chmParameter);
                    chmValue = Convert.ToUInt16(chmValueAttribute.AsObject(), CultureInfo.InvariantCulture);
                    }
                catch (Exception)
                    {
                    string errorMsg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotGetParameterValue, typeof(ConfigurationTools).FullName, _FunctionNameGetConfigurationMode, _ChmParameterId);
                    LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId).Error(errorMsg);
                    }

                // The values are decoded with the same rules the drive path uses in
                // _GetDriveConfigurationMode.
                driveConfigurationMode = _GetConfigurationMode(cnf1Value, cnf2Value, chmValue);
                }
            else
                {
                // Each null argument is logged on its own, so up to three messages can appear for
                // one call.
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    if (cnf1Parameter == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetConfigurationMode, _ParameterNameCnf1Parameter);
                        }
                    if (cnf2Parameter == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetConfigurationMode, _ParameterNameCnf2Parameter);
                        }
                    if (chmParameter == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetConfigurationMode, _ParameterNameChmParameter);
                        }
                    }
                }

            return driveConfigurationMode;
            }

        /// <summary>
        /// Gets current device configuration mode.
        /// </summary>
        /// <param name="serviceTools">The service tools to use to communicate with the drive.</param>
        /// <param name="parametersManager">The parameters manager to read parameters from.</param>
        /// <returns></returns>
        public static ConfigurationMode _GetDriveConfigurationMode(ServiceTools serviceTools, IParametersManagerPort parametersManager)
            {
            // The mode stays Unknown on null arguments, no active configuration, a failed
            // connection, communication loss or any missing value.
            ConfigurationMode driveConfigurationMode = ConfigurationMode.Unknown;

            // Check parameters.
            if (serviceTools != null && parametersManager != null)
                {
                // Get current configuration id.
                ConfigurationId driveConfigurationId = _GetDriveActiveConfiguration(serviceTools, parametersManager, true, _WaitForValidConfigurationDefaultTime);

                // Waiting is on, so a drive reporting CNFS 0 is polled for up to 1000 ms. If it
                // stays No, the mode is left Unknown without logging.
                if (driveConfigurationId != ConfigurationId.No)
                    {
                    // Opens a second connection, separate from the one
                    // _GetDriveActiveConfiguration opened and closed. It uses a read lock and
                    // passes the configuration just found.
                    ServiceTools.ConnectionManagerTool connectionTool = new ServiceTools.ConnectionManagerTool(serviceTools, LockStates.Read, driveConfigurationId);
                    bool openStatus = connectionTool.Connect();

                    if (openStatus)
                        {
                        try
                            {
                            IParameter cnf1Parameter = parametersManager.GetElement(_Cnf1ParametersManagerPath) as IParameter;
                            IParameter cnf2Parameter = parametersManager.GetElement(_Cnf2ParametersManagerPath) as IParameter;
                            IParameter chmParameter = parametersManager.GetElement(_ChmParametersManagerPath) as IParameter;

                            if (!serviceTools.HasGlobalCommunicationLoss)
                                {
                                // The three parameters are read in one ReadFunctions call. The
                                // returned dictionary may lack any of them, so each is checked
                                // with ContainsKey before indexing, which avoids
                                // KeyNotFoundException.
                                List<IParameter> functionsToRead = new List<IParameter>();
                                functionsToRead.Add(cnf1Parameter);
                                functionsToRead.Add(cnf2Parameter);
                                functionsToRead.Add(chmParameter);
                                IDictionary<IParameter, object> readFunctions = serviceTools.ReadFunctions(functionsToRead);

                                // Get device configuration parameters by communicating with device.
                                object cnf1Value = null;
                                bool hasKey = readFunctions.ContainsKey(cnf1Parameter);
                                if (hasKey)
                                    {
                                    cnf1Value = readFunctions[cnf1Parameter];
                                    }

                                object cnf2Value = null;
                                hasKey = readFunctions.ContainsKey(cnf2Parameter);
                                if (hasKey)
                                    {
                                    cnf2Value = readFunctions[cnf2Parameter];
                                    }

                                object chmValue = null;
                                hasKey = readFunctions.ContainsKey(chmParameter);
                                if (hasKey)
                                    {
                                    chmValue = readFunctions[chmParameter];
                                    }

                                // All three values must be present. A single missing value leaves
                                // the mode Unknown rather than decoding a partial set.
                                if (cnf1Value != null && cnf2Value != null && chmValue != null)
                                    {
                                    // Convert.ToUInt16 throws for values outside the ushort range.
                                    // Such an exception leaves the method after the finally
                                    // disconnects.
                                    ushort cnf1Int = Convert.ToUInt16(cnf1Value, CultureInfo.InvariantCulture);
                                    ushort cnf2Int = Convert.ToUInt16(cnf2Value, CultureInfo.InvariantCulture);
                                    ushort chmInt = Convert.ToUInt16(chmValue, CultureInfo.InvariantCulture);

                                    driveConfigurationMode = _GetConfigurationMode(cnf1Int, cnf2Int, chmInt);
                                    }
                                }
                            }
                        finally
                            {
                            // The connection is closed whether or not communication was lost or
                            // the values were complete.
                            connectionTool.Disconnect();
                            }
                        }
                    }
                }
            else
                {
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    if (serviceTools == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetDriveConfigurationMode, _ParameterNameServiceTools);
                        }
                    if (parametersManager == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetDriveConfigurationMode, _ParameterNameParametersManager);
                        }
                    }
                }

            return driveConfigurationMode;
            }

        /// <summary>
        /// Gets current brick configuration mode.
        /// </summary>
        /// <param name="parametersManager">The parameters manager to read parameters from.</param>
        /// <returns>The configuration mode by reading local configuration mode parameters.</returns>

        public static ConfigurationMode _GetLocalConfigurationMode(IParametersManagerPort parametersManager)
            {
            // The mode stays Unknown when the manager is null or any of the three parameters
            // cannot be resolved, because the overload called below checks for nulls.
            ConfigurationMode driveConfigurationMode = ConfigurationMode.Unknown;

            // Check parameters.
            if (parametersManager != null)
                {
                // Get current configuration parameters from the opened file / current device configuration.
                IParameter cnf1Parameter = parametersManager.GetElement(_Cnf1ParametersManagerPath) as IParameter;
                // All three lookups use the RAM configuration paths defined above; the values come
                // from default value attributes, not from the drive.
                IParameter cnf2Parameter = parametersManager.GetElement(_Cnf2ParametersManagerPath) as IParameter;
                IParameter chmParameter = parametersManager.GetElement(_ChmParametersManagerPath) as IParameter;

                // Get configuration mode from the local parameters.
                driveConfigurationMode = _GetConfigurationMode(cnf1Parameter, cnf2Parameter, chmParameter);
                }
            else
                {
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    if (parametersManager == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameGetLocalConfigurationMode, _ParameterNameParametersManager);
                        }
                    }

                }

            return driveConfigurationMode;
            }

        /// <summary>
        /// Gets configuration number according to the configuration mode.
        /// </summary>
        /// <param name="currentConfMode">Currently active configuration.</param>
        /// <returns>The configuration number according to the configuration mode.</returns>
        public static uint _GetNbConf(ConfigurationMode currentConfMode)
            {
            // Unknown falls through to 0. MultiMotor gives 3, the same count as MultiConf.
            uint nbConf = _NumberOfNoConf;

            if (currentConfMode == ConfigurationMode.MonoConf)
                {
                nbConf = _NumberOfMonoConf;
                }
            else if (currentConfMode == ConfigurationMode.MultiConf || currentConfMode == ConfigurationMode.MultiMotor)
                {
                nbConf = _NumberOfMultiConf;
                }

            return nbConf;
            }
        #endregion


        #region Drive Configuration Mode Tools

        /// <summary>
        /// Saves current drive configuration into drive EEPROM.
        /// </summary>
        /// <param name="serviceTools">The service tools to use to communicate with the drive.</param>
        /// <param name="parametersManager">The parameters manager to read parameters from.</param>
        /// <returns>Boolean to say if config is transfered or not ? if equals false --> config not transfered.</returns>
        public static bool _SaveCurrentConfigurationInEeprom(ServiceTools serviceTools, IParametersManagerPort parametersManager)
            {
            // The result stays false when serviceTools is null or the save below fails.
            bool saveSuccessful = false;

            // Check parameters.
            if (serviceTools != null)
                {
                // Get current configuration.
                ConfigurationId activeConfiguration = serviceTools.HostedConfiguration;

                // The save targets the configuration hosted by serviceTools. A null
                // parametersManager is not checked here; the callee logs it and returns false.
                saveSuccessful = _SaveConfigurationInEeprom(serviceTools, parametersManager, activeConfiguration);
                }
            else
                {
                ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
                if (logger.IsErrorEnabled)
                    {
                    logger.ErrorFormat(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameSaveCurrentConfigurationInEeprom, _ParameterNameServiceTools);
                    }
                }

            return saveSuccessful;
            }

        /// <summary>
        /// Start and end messages frame each save at info level. The CMI messages record the value
        /// to write at debug level and the write result at info level.
        /// </summary>
        public const string _InformationMsgSaveCurrentConfigurationInEepromStart = "{0}-{1} : information : start.";
        public const string _InformationMsgSaveCurrentConfigurationInEepromEnd = "{0}-{1} : information : end.";
        public const string _InformationMsgSaveConfigurationInEepromWriteCmi = "{0}-{1} : information : write CMI with value \"{2}\".";
        public const string _InformationMsgSaveConfigurationInEepromCmiWritten = "{0}-{1} : information : CMI written : \"{2}\".";

        /// <summary>
        /// Saves current drive configuration into drive EEPROM.
        /// </summary>
        /// <param name="serviceTools">The service tools to use to communicate with the drive.</param>
        /// <param name="parametersManager">The parameters manager to read parameters from.</param>
        /// <returns>Boolean to say if config is transfered or not ? if equals false --> config not transfered.</returns>
        public static bool _SaveConfigurationInEeprom(ServiceTools serviceTools, IParametersManagerPort parametersManager, ConfigurationId configurationId)
            {
            // The result becomes true only if the CMI write succeeds, the EEPROM access ends
            // within the wait, and the connection then closes.
            bool saveSuccessful = false;

            // One logger is fetched up front. It serves the start and end messages, which are
            // logged on every path, including null arguments.
            ILog logger = LogManager.GetLogger(_DtmDriveConfigurationDebugLoggerId);
            if (logger.IsInfoEnabled)
                {
                logger.InfoFormat(CultureInfo.InvariantCulture, _InformationMsgSaveCurrentConfigurationInEepromStart, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom);
                }

            if (serviceTools != null && parametersManager != null)
                {
                // Opens the connection with a write-parameters lock on the target configuration.
                // Once it is open, the finally below disconnects it whatever happens inside.
                ServiceTools.ConnectionManagerTool connectionTool = new ServiceTools.ConnectionManagerTool(serviceTools, LockStates.WriteParameters, configurationId);
                bool openStatus = connectionTool.Connect();

                if (openStatus)
                    {
                    // Records whether exclusive access was granted, so the finally releases only
                    // access that this call holds.
                    bool eepromAccessStatus = false;
                    try
                        {
                        // Exclusive EEPROM access must be held before checking for or starting a
                        // write. Without it the method only warns and returns false.
                        eepromAccessStatus = DriveStatesTools._GetEepromAccess(serviceTools.Kernel, _EepromAccessWaitTime);

                        if (eepromAccessStatus)
                            {
                            // This check comes after taking access. A true result means an EEPROM
                            // access still running did not end within the wait, so no write is
                            // started.
                            bool eepromAccessRunningStatus = DriveStatesTools._HasEepromAccessRunning(serviceTools, parametersManager, _EepromAccessRunningEndWaitTime);

                            if (!eepromAccessRunningStatus)
                                {
                                IParameter cmiParameter = parametersManager.GetElement(_CmiParametersManagerPath) as IParameter;

                                // A CMI path that cannot be resolved produces a warning naming the
                                // path, and the result stays false.
                                if (cmiParameter != null)
                                    {
                                    // When communication is lost, or the CMI read returns null,
                                    // the method returns false without a warning.
                                    if (!serviceTools.HasGlobalCommunicationLoss)
                                        {
                                        object cmiValue = serviceTools.ReadFunction(cmiParameter);
                                        if (cmiValue != null)
                                            {
                                            // The unboxing cast needs the read value to be a boxed
                                            // ushort. Any other boxed type throws
                                            // InvalidCastException, which still passes through the
                                            // finally, so access is released and the connection
                                            // closed.
                                            ushort cmiNewValue = (ushort)cmiValue;
                                            // SET _CmiWriteCurrentConfigurationInEepromFlag : bit 1 to write configuration in eeprom.
                                            cmiNewValue |= _CmiWriteCurrentConfigurationInEepromFlag;

                                            if (logger.IsDebugEnabled)
                                                {
                                                logger.DebugFormat(_InformationMsgSaveConfigurationInEepromWriteCmi, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom, cmiNewValue);
                                                }

                                            // Writes back the whole CMI word with bit 1 added. For
                                            // example, 0x0004 is written as 0x0006, and 0x0002 is
                                            // written unchanged.
                                            bool writeStatus = serviceTools.WriteFunction(cmiParameter, cmiNewValue);

                                            if (logger.IsInfoEnabled)
                                                {
                                                logger.InfoFormat(CultureInfo.InvariantCulture, _InformationMsgSaveConfigurationInEepromCmiWritten, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom, writeStatus);
                                                }

                                            if (writeStatus)
                                                {
                                                // A successful write only starts the save. Success
                                                // also requires the drive's EEPROM access to finish
                                                // within the wait, so the inverted running status
                                                // becomes the result.
                                                saveSuccessful = !DriveStatesTools._HasEepromAccessRunning(serviceTools, parametersManager, _EepromAccessRunningEndWaitTime);
                                                }
                                            }
                                        }
                                    }
                                else
                                    {
                                    if (logger.IsWarnEnabled)
                                        {
                                        logger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetParameter, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom, _CmiParametersManagerPath);
                                        }
                                    }
                                }
                            else
                                {
                                // Another EEPROM access kept running through the whole wait, so
                                // this call writes nothing and reports false.
                                if (logger.IsWarnEnabled)
                                    {
                                    logger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgEepromAccessAlreadyRunning, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom);
                                    }
                                }
                            }
                        else
                            {
                            // Exclusive access was refused within the wait time, so nothing is
                            // read or written.
                            if (logger.IsWarnEnabled)
                                {
                                logger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromExclusiveAccess, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom);
                                }
                            }
                        }
                    finally
                        {
                        // Access is released only when it was taken, and always before
                        // disconnecting.
                        if (eepromAccessStatus)
                            {
                            DriveStatesTools._ReleaseEepromAccess(serviceTools.Kernel);
                            }
                        bool closeStatus = connectionTool.Disconnect();
                        // A failed disconnect turns a successful save into false. A failed save
                        // stays false whatever the disconnect returns.
                        saveSuccessful = saveSuccessful && closeStatus;
                        }
                    }
                }
            else
                {
                // Each null argument is logged on its own; the start and end info messages are
                // still written around them.
                if (logger.IsErrorEnabled)
                    {
                    if (serviceTools == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom, _ParameterNameServiceTools);
                        }
                    if (parametersManager == null)
                        {
                        logger.ErrorFormat(_ErrorMsgParameterCanNotBeNull, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom, _ParameterNameParametersManager);
                        }
                    }
                }

            if (logger.IsInfoEnabled)
                {
                logger.InfoFormat(CultureInfo.InvariantCulture, _InformationMsgSaveCurrentConfigurationInEepromEnd, typeof(ConfigurationTools).FullName, _FunctionNameSaveConfigurationInEeprom);
                }

            return saveSuccessful;
            }
        #endregion
        }
    #endregion
    }
