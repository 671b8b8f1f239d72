// Stand-in for the drive DTM's ServiceTools: the link to the simulated drive. Parameters are
// reached through their "mbAddress" attribute; a value of two words takes two registers, the
// high word first. Any exchange with a drive that is cut off reports a communication loss.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using DD.SysDev.Architecture;
using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Descriptors.DataTypes.Enums;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

namespace DriveStandIn
{
    public class DriveServiceTools : ServiceTools
    {
        private const string _ValueAttributeId = "Value";
        private readonly SimulatedDrive drive;
        private ConfigurationTools.ConfigurationId hostedConfiguration = ConfigurationTools.ConfigurationId.No;
        private bool isConnected;

        public DriveServiceTools(IDeviceBrick device, SimulatedDrive drive, IExternalContext externalContext)
            : base(device, externalContext)
        {
            this.drive = drive;
            ParametersManager = device.ParametersManager;
        }

        public override bool IsConnected
        {
            get { return isConnected; }
            protected set { isConnected = value; }
        }

        public override bool Connect()
        {
            if (!drive.IsReachable)
            {
                CheckAndSetCommunicationLoss();
                return false;
            }
            if (GlobalCommunicationLossAutoReset)
            {
                AutoResetGlobalCommunicationLoss();
            }
            IsConnected = true;
            ConnectionId = "SimulatedDrive";
            return base.Connect();
        }

        public override bool Disconnect()
        {
            IsConnected = false;
            ConnectionId = null;
            return base.Disconnect();
        }

        public override bool CheckCommunicationLoss()
        {
            return !drive.IsReachable;
        }

        #region Registers

        private ushort[] ReadRegisters(ushort address, int count)
        {
            ushort[] words = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                ushort? word = drive.Read((ushort)(address + i));
                if (word == null)
                {
                    CheckAndSetCommunicationLoss();
                    return null;
                }
                words[i] = word.Value;
            }
            return words;
        }

        private bool WriteRegisters(ushort address, IList<ushort> words)
        {
            for (int i = 0; i < words.Count; i++)
            {
                if (!drive.Write(UntypedLockId, (ushort)(address + i), words[i]))
                {
                    CheckAndSetCommunicationLoss();
                    return false;
                }
            }
            return true;
        }

        private static IDataType ValueType(IParameter parameter)
        {
            IAttribute value = parameter == null ? null : parameter.GetAttribute(_ValueAttributeId);
            return value == null ? null : value.DataType;
        }

        /// <summary>The raw value: a UInt16 for one word, a UInt32 for two.</summary>
        private object ReadRaw(ushort address, IDataType dataType)
        {
            int wordCount = dataType == null ? 1 : Math.Max(1, ParametersManagerTools._GetDataWordSize(dataType));
            ushort[] words = IsConnected ? ReadRegisters(address, wordCount) : null;
            if (words == null)
            {
                return null;
            }
            return wordCount == 1 ? (object)words[0] : ((uint)words[0] << 16) | words[1];
        }

        private static string RawToDecimalString(object raw, IDataType dataType)
        {
            string hex = raw is uint ? ((uint)raw).ToString("X8", CultureInfo.InvariantCulture) : ((ushort)raw).ToString("X4", CultureInfo.InvariantCulture);
            return _ConvertHexadecimalToDecimalValueString(hex, dataType);
        }

        #endregion

        #region Reading

        public override object ReadFunctionWithAddress(object address)
        {
            return ReadRaw(Convert.ToUInt16(address, CultureInfo.InvariantCulture), null);
        }

        public override object ReadFunction(IParameter parameter)
        {
            return parameter == null ? null : ReadRaw(GetModbusAddress(parameter), ValueType(parameter));
        }

        /// <summary>The drive answers a read of several parameters for each of them: its value, or null when it cannot be read.</summary>
        public override IDictionary<IParameter, object> ReadFunctions(IList<IParameter> parameters)
        {
            return DeviceIsLocked ? parameters.ToDictionary(parameter => parameter, parameter => ReadFunction(parameter)) : new Dictionary<IParameter, object>();
        }

        public override IDictionary<object, object> ReadFunctionsWithAddress(IList<object> addresses)
        {
            Dictionary<object, object> values = new Dictionary<object, object>();
            foreach (object address in addresses)
            {
                object value = ReadFunctionWithAddress(address);
                if (value != null)
                {
                    values[address] = value;
                }
            }
            return values;
        }

        public override object UploadParameterValueFromAddressAsObject(params object[] addressDatas)
        {
            return ReadFunctionWithAddress(addressDatas[0]);
        }

        public override object UploadParameterValueAsObject(IParameter parameter)
        {
            string valueString = UploadParameterValueAsString(parameter);
            return valueString == null ? null : ValueType(parameter).Parse(valueString);
        }

        /// <summary>Uploads into the model the parameter that has this address.</summary>
        public override string UploadParameterValueFromAddressToPM(params object[] addressDatas)
        {
            ushort address = Convert.ToUInt16(addressDatas[0], CultureInfo.InvariantCulture);
            IParameter parameter = RamParameters().FirstOrDefault(candidate => candidate.GetAttribute("mbAddress") != null && GetModbusAddress(candidate) == address);
            return parameter != null && UploadParameter(parameter) ? parameter.GetAttribute(_ValueAttributeId).AsString() : null;
        }

        public override string UploadParameterValueFromAddressAsString(params object[] addressDatas)
        {
            object raw = ReadFunctionWithAddress(addressDatas[0]);
            return raw == null ? null : RawToDecimalString(raw, addressDatas.Length > 1 ? addressDatas[1] as IDataType : new UInt16Type());
        }

        public override string UploadParameterValueAsString(IParameter parameter, IDataType valueDataType)
        {
            object raw = parameter == null ? null : ReadRaw(GetModbusAddress(parameter), valueDataType);
            return raw == null ? null : RawToDecimalString(raw, valueDataType);
        }

        public override Dictionary<string, object> ReadParametersFromFamily(IList<string> parameterIds, IGroup parametersFamily)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (IParameter parameter in parametersFamily.GetParameters().Where(candidate => parameterIds.Contains(candidate.Id)))
            {
                object value = ReadFunction(parameter);
                if (value != null)
                {
                    values[parameter.Id] = value;
                }
            }
            return values;
        }

        public override ushort[] ReadMultipleParameters(ushort startAdd, ushort nbOfRegisters)
        {
            return IsConnected ? ReadRegisters(startAdd, nbOfRegisters) : null;
        }

        public override bool UploadParametersByBlocks(IList<IParameter> parameters)
        {
            return UploadOneBlockOfParameters(parameters);
        }

        public override bool UploadOneBlockOfParameters(IList<IParameter> block)
        {
            bool success = true;
            foreach (IParameter parameter in block)
            {
                success &= UploadParameter(parameter);
            }
            return success;
        }

        #endregion

        #region Writing

        public override bool WriteFunction(IParameter parameter, ushort value)
        {
            return parameter != null && WriteFunctionWithAddress(GetModbusAddress(parameter), value);
        }

        public override bool WriteFunctionWithAddress(object address, ushort value)
        {
            return IsConnected && WriteRegisters(Convert.ToUInt16(address, CultureInfo.InvariantCulture), new[] { value });
        }

        public override bool WriteFunctionsWithAddress(IList<object> addresses, IList<ushort> values)
        {
            bool success = true;
            for (int i = 0; i < addresses.Count; i++)
            {
                success &= WriteFunctionWithAddress(addresses[i], values[i]);
            }
            return success;
        }

        /// <summary>An enum parameter's code is written as its number.</summary>
        public override bool DownloadParameterValue(IParameter parameter, string valueString, IDataType valueDataType)
        {
            AbstractEnumType enumType = valueDataType as AbstractEnumType;
            string hex = _ConvertValueToHexadecimalString(enumType == null ? valueString : enumType.Parse(valueString), valueDataType);
            if (hex == null || !IsConnected)
            {
                return false;
            }
            hex = hex.Substring(hex.Length - 4 * Math.Max(1, ParametersManagerTools._GetDataWordSize(valueDataType)));
            List<ushort> words = new List<ushort>();
            for (int i = 0; i < hex.Length; i += 4)
            {
                words.Add(ushort.Parse(hex.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
            return WriteRegisters(GetModbusAddress(parameter), words);
        }

        public override object GetUntypedProtocolAddress(IParameter parameter)
        {
            return GetModbusAddress(parameter);
        }

        #endregion

        #region Lock and configurations

        public override bool LockDevice(LockStates requestAction)
        {
            return LockDevice(requestAction, HostedConfiguration);
        }

        public override bool LockDevice(LockStates requestAction, ConfigurationTools.ConfigurationId configuration)
        {
            object lockId = IsConnected ? drive.Lock(UntypedLockId, requestAction, configuration) : null;
            if (lockId == null)
            {
                CheckAndSetCommunicationLoss();
                return false;
            }
            UntypedLockId = lockId;
            DeviceIsLocked = true;
            hostedConfiguration = drive.LockedConfiguration;
            return true;
        }

        public override bool UnlockDevice()
        {
            bool unlocked = drive.Unlock(UntypedLockId);
            UntypedLockId = null;
            DeviceIsLocked = false;
            hostedConfiguration = ConfigurationTools.ConfigurationId.No;
            return unlocked;
        }

        public override LockStates GetLockDeviceStatus()
        {
            return DeviceIsLocked ? drive.LockStates : LockStates.Read;
        }

        /// <summary>The configuration locked for this link, or else the drive's active one.</summary>
        public override ConfigurationTools.ConfigurationId HostedConfiguration
        {
            get { return hostedConfiguration != ConfigurationTools.ConfigurationId.No ? hostedConfiguration : drive.ActiveConfiguration; }
        }

        public override bool SetHostedConfiguration(ConfigurationTools.ConfigurationId newConfiguration)
        {
            return DeviceIsLocked ? LockDevice(GetLockDeviceStatus(), newConfiguration) : false;
        }

        public override bool SwitchRemoteConfiguration(ConfigurationTools.ConfigurationId newConfiguration, bool waitSwitchEnd)
        {
            bool switched = IsConnected && drive.SwitchConfiguration(newConfiguration);
            if (!switched)
            {
                CheckAndSetCommunicationLoss();
            }
            return switched;
        }

        public override bool SwitchRemoteConfiguration(ConfigurationTools.ConfigurationId newConfiguration)
        {
            return SwitchRemoteConfiguration(newConfiguration, true);
        }

        public override ConfigurationTools.ConfigurationId GetRemoteActiveConfiguration()
        {
            object cnfs = ReadFunctionWithAddress(SimulatedDrive.CnfsAddress);
            return cnfs == null ? ConfigurationTools.ConfigurationId.No : ConfigurationTools._GetActiveConfiguration((ushort)cnfs);
        }

        public override Ps2ParametersManagerBrick.eConfId GetLocalActiveConfiguration()
        {
            return ConfigurationTools._GetLocalActiveConfiguration(Ps2PM);
        }

        #endregion

        #region Configuration files

        /// <summary>Reads a configuration file of the drive into the descriptor's content.</summary>
        public override bool UploadUmasFile(UmasFileDescriptor umasFileDescriptor)
        {
            byte[] content = IsConnected && DeviceIsLocked ? drive.ReadFile(umasFileDescriptor.FileName) : null;
            if (content == null)
            {
                CheckAndSetCommunicationLoss();
                return false;
            }
            umasFileDescriptor.Content = content;
            return true;
        }

        /// <summary>Writes the descriptor's content into a configuration file of the drive.</summary>
        public override bool DownloadUmasFile(UmasFileDescriptor umasFileDescriptor)
        {
            bool written = IsConnected && DeviceIsLocked && drive.WriteFile(UntypedLockId, umasFileDescriptor.FileName, umasFileDescriptor.Content);
            if (!written)
            {
                CheckAndSetCommunicationLoss();
            }
            return written;
        }

        #endregion

        private IEnumerable<IParameter> RamParameters()
        {
            return ParametersManager.GetModel(ConstantValues._DriveParametersModelId).GetConfiguration(ConstantValues._DriveParametersRamConfigurationId).GetParameters();
        }
    }
}
