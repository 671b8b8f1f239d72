// Stand-in for the drive DTM's transfer services: configuration upload and download
// (TransferService) and upload in basic mode (TransferServiceInBasicMode). Each configuration
// file is a subgroup of the transfer group; its parameters' values are decoded from or encoded
// into the file's words, in the subgroup's order. Option board parameters move by blocks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ATV71Dtm.Drive.DeviceServices.Common.Communication;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;
using BasicModeTransferService = ATV71Dtm.Drive.DeviceServices.Common.src.Communication.TransferServiceInBasicMode;

namespace DriveStandIn
{
    /// <summary>What both kinds of transfer service do with the drive, one way or the other.</summary>
    public class DriveTransfer
    {
        public const string TransferGroupId = "Transfer", OptionBoardGroupId = "OptionBoard";
        private const string _ValueAttributeId = "Value", _FileNameAttributeId = "UmasFileName";
        private readonly ServiceTools serviceTools;
        private readonly IPs2ParametersManagerPort parametersManager;
        private readonly bool isUpload;

        public DriveTransfer(ServiceTools serviceTools, IPs2ParametersManagerPort parametersManager, bool isUpload)
        {
            this.serviceTools = serviceTools;
            this.parametersManager = parametersManager;
            this.isUpload = isUpload;
        }

        /// <summary>The subgroups of the transfer group: one a configuration file.</summary>
        public static IEnumerable<IGroup> _FileGroups(IParametersManagerPort parametersManager)
        {
            return parametersManager.GetModels().Select(model => model.GetGroup(TransferGroupId)).Where(group => group != null).SelectMany(group => group.GetSubgroups());
        }

        public bool Lock()
        {
            return serviceTools.LockDevice(isUpload ? LockStates.Read : LockStates.WriteParameters);
        }

        public bool LockDisableConsistency()
        {
            return serviceTools.LockDevice(serviceTools.GetLockDeviceStatus() | LockStates.DisableConsistency, serviceTools.HostedConfiguration);
        }

        public bool UnLockDisableConsistency()
        {
            return serviceTools.UnlockDevice();
        }

        public bool TransferFile(ServiceTools.UmasFileDescriptor umasFileDescriptor)
        {
            IGroup fileGroup = _FileGroups(parametersManager).FirstOrDefault(group => group.GetAttribute(_FileNameAttributeId).AsString() == umasFileDescriptor.FileName);
            if (fileGroup == null)
            {
                return false;
            }
            IList<IAttribute> values = fileGroup.GetParameters().Select(parameter => (IAttribute)parameter.GetAttribute(_ValueAttributeId)).ToList();
            if (isUpload)
            {
                if (!serviceTools.UploadUmasFile(umasFileDescriptor))
                {
                    return false;
                }
                bool decoded = true;
                int offset = 0;
                foreach (IAttribute value in values)
                {
                    int byteCount = 2 * Math.Max(1, ParametersManagerTools._GetDataWordSize(value.DataType));
                    string hex = string.Concat(umasFileDescriptor.Content.Skip(offset).Take(byteCount).Select(part => part.ToString("X2", CultureInfo.InvariantCulture)));
                    offset += byteCount;
                    decoded &= value.ChangeFrom(serviceTools, ServiceTools._ConvertHexadecimalToDecimalValueString(hex, value.DataType));
                }
                return decoded;
            }
            List<byte> content = new List<byte>();
            foreach (IAttribute value in values)
            {
                string hex = ServiceTools._ConvertValueToHexadecimalString(value.AsObject(), value.DataType);
                hex = hex.Substring(hex.Length - 4 * Math.Max(1, ParametersManagerTools._GetDataWordSize(value.DataType)));
                for (int i = 0; i < hex.Length; i += 2)
                {
                    content.Add(byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                }
            }
            umasFileDescriptor.Content = content.ToArray();
            return serviceTools.DownloadUmasFile(umasFileDescriptor);
        }

        public bool TransferParameter(IParameter parameter)
        {
            return isUpload ? serviceTools.UploadParameter(parameter) : serviceTools.DownloadParameter(parameter);
        }

        public bool TransferBlocks(List<List<IParameter>> blocks)
        {
            bool transferred = true;
            foreach (List<IParameter> block in blocks)
            {
                transferred &= isUpload ? serviceTools.UploadParametersByBlocks(block) : block.All(serviceTools.DownloadParameter);
            }
            return transferred;
        }
    }

    /// <summary>The drive DTM's configuration upload ("Upload") or download ("Download").</summary>
    public class DriveTransferService : TransferService
    {
        public const string UploadServiceId = "Upload", DownloadServiceId = "Download";
        private readonly DriveTransfer transfer;

        public DriveTransferService(DriveHost host, bool isUpload)
            : base(isUpload ? UploadServiceId : DownloadServiceId, host.DriveDevice)
        {
            ServiceTools = host.CreateServiceTools(new ServiceToolsExternalContextDefault(host.Kernel));
            TransferGroupId = DriveTransfer.TransferGroupId;
            OBTransferGroupId = DriveTransfer.OptionBoardGroupId;
            TransferProgressTitle = isUpload ? UploadServiceId : DownloadServiceId;
            transfer = new DriveTransfer(ServiceTools, Ps2ParametersManager, isUpload);
        }

        /// <summary>Each transfer goes parameter by parameter while the host's communication is downgraded.</summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            DowngradeMode = DowngradedCom();
            return base.DoExecute(arguments);
        }

        protected override ConfigurationTools.ConfigurationMode GetConfMode()
        {
            return ConfigurationTools._GetLocalConfigurationMode(Ps2ParametersManager);
        }

        protected override bool CheckConnectionClosed() { return !ServiceTools.IsConnected; }
        protected override bool LockDevice() { return transfer.Lock(); }
        protected override bool LockDisableConsistency() { return transfer.LockDisableConsistency(); }
        protected override bool UnLockDisableConsistency() { return transfer.UnLockDisableConsistency(); }
        protected override bool TransferListOfParameters(List<List<IParameter>> blocks) { return transfer.TransferBlocks(blocks); }
        protected override bool TransferUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor) { return transfer.TransferFile(umasFileDescriptor); }
        protected override bool TransferParameter(IParameter parameter) { return transfer.TransferParameter(parameter); }
    }

    /// <summary>The drive DTM's upload in basic mode ("UploadInBasicMode"): the drive's active configuration only.</summary>
    public class DriveBasicModeUploadService : BasicModeTransferService
    {
        public const string ServiceId = "UploadInBasicMode";
        private readonly DriveTransfer transfer;

        public DriveBasicModeUploadService(DriveHost host)
            : base(ServiceId, host.DriveDevice)
        {
            ServiceTools = host.CreateServiceTools(new ServiceToolsExternalContextDefault(host.Kernel));
            TransferGroupId = DriveTransfer.TransferGroupId;
            OBTransferGroupId = DriveTransfer.OptionBoardGroupId;
            TransferProgressTitle = ServiceId;
            transfer = new DriveTransfer(ServiceTools, Ps2ParametersManager, true);
        }

        /// <summary>Each transfer goes parameter by parameter while the host's communication is downgraded.</summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            DowngradeMode = DowngradedCom();
            return base.DoExecute(arguments);
        }

        protected override bool CheckConnectionClosed() { return !ServiceTools.IsConnected; }
        protected override bool LockDevice() { return transfer.Lock(); }
        protected override bool LockDisableConsistency() { return transfer.LockDisableConsistency(); }
        protected override bool UnLockDisableConsistency() { return transfer.UnLockDisableConsistency(); }
        protected override bool TransferListOfParameters(List<List<IParameter>> blocks) { return transfer.TransferBlocks(blocks); }
        protected override bool TransferUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor) { return transfer.TransferFile(umasFileDescriptor); }
        protected override bool TransferParameter(IParameter parameter) { return transfer.TransferParameter(parameter); }
    }
}
