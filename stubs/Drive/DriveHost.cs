// Stand-in for the host's setup of a drive device type manager: it builds the kernel of domain
// "ATV71", registers the DtmStorage service, loads the parameter models from Data/, puts the
// drive device below the system device (with its functions manager and "Disconnect" service;
// the drive device creates the library's default services and gets the drive DTM's transfers),
// connects the drive DTM's tools to a simulated drive, and plays the host's command panel
// (Command_Stop stops the drive, Command_Disconnect closes the connection).
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Connect;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ATV71Dtm.Services.Common.Common;
using ATV71Dtm.Services.Common.Common.DtmStorage;
using DD.FM.Architecture;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

namespace DriveStandIn
{
    public class DriveHost
    {
        public const string DomainId = "ATV71";
        public const string DriveSlotId = "Drive";
        public const string DriveParametersManagerId = DomainId + "#DEV#Drive#DeviceModule.CD.ParameterModel";
        public const string EnvironmentParametersManagerId = DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        public const string SystemParametersManagerId = DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ParameterModel";

        public readonly Kernel Kernel = new Kernel(DomainId);
        public readonly Ps2ParametersManagerBrick DriveParametersManager;
        public readonly ParametersManagerBrick EnvironmentParametersManager;
        public readonly ParametersManagerBrick SystemParametersManager;
        public readonly SimulatedDrive Drive = new SimulatedDrive();
        public readonly ProtocolsManagerBrick ProtocolsManager = new ProtocolsManagerBrick();
        public const string FunctionsManagerId = DomainId + "#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string _CommandPanelPath = "MDL#Environment|CFG#ATVCommandState|PRM#{0}|ATB#command.state";

        public readonly FunctionsManagerBrick FunctionsManager = new FunctionsManagerBrick();
        public readonly SystemDeviceBrick SystemDevice;
        public readonly DeviceBrick DriveDevice;
        public readonly DriveServiceTools ServiceTools;
        public readonly DriveConnectionTools ConnectionTools;

        public DriveHost()
        {
            Kernel.RegisterSynchronousService(DtmStorage._ServiceId, new DtmStorage());
            DriveParametersManager = LoadParametersManager(new Ps2ParametersManagerBrick(DriveParametersManagerId), "DriveParameters.txt");
            EnvironmentParametersManager = LoadParametersManager(new ParametersManagerBrick(EnvironmentParametersManagerId), "Environment.txt");
            SystemParametersManager = LoadParametersManager(new ParametersManagerBrick(SystemParametersManagerId), "SystemDevice.txt");

            Kernel.RegisterElement(FunctionsManagerId, FunctionsManager);
            SystemDevice = new SystemDeviceBrick(Kernel, "System", SystemParametersManager, ProtocolsManager);
            SystemDevice.extraDataParametersManager = EnvironmentParametersManager;
            SystemDevice.functionManager = FunctionsManager;
            SystemDevice.RegisterDeviceService("Disconnect", new DisconnectService(this));
            DriveDevice = new DeviceBrick(Kernel, DriveSlotId, DriveParametersManager, ProtocolsManager);
            SystemDevice.AddSubDevice(DriveDevice);

            foreach (IParameter parameter in DriveParametersManager.GetModel("DeviceParameters").GetConfiguration("RAM").GetParameters())
            {
                IAttribute address = parameter.GetAttribute("mbAddress");
                IAttribute value = parameter.GetAttribute("Value");
                if (address != null)
                {
                    string hex = ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools._ConvertValueToHexadecimalString(value.AsObject(), value.DataType);
                    hex = hex.Substring(hex.Length - 4 * ParametersManagerTools._GetDataWordSize(value.DataType));
                    for (int word = 0; word < hex.Length / 4; word++)
                    {
                        Drive.SetRegister((ushort)((ushort)address.AsObject() + word), ushort.Parse(hex.Substring(4 * word, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    }
                }
            }
            using (StreamReader reader = new StreamReader(DataPath("DriveRegisters.txt")))
            {
                Drive.LoadRegisters(reader);
            }
            foreach (IGroup fileGroup in DriveTransfer._FileGroups(DriveParametersManager))
            {
                Drive.DefineFile(fileGroup.GetAttribute("UmasFileName").AsString(), fileGroup.GetParameters().SelectMany(parameter =>
                    Enumerable.Range((ushort)parameter.GetAttribute("mbAddress").AsObject(), ParametersManagerTools._GetDataWordSize(parameter.GetAttribute("Value").DataType)).Select(address => (ushort)address)));
            }

            ServiceTools = CreateServiceTools(null);
            Kernel.ServicesManager.ExecuteInternalService(DtmStorage._ServiceId, TransferType.Store, GlobalServiceToolsAccessor._GlobalServiceToolsDataId, ServiceTools, true);
            ConnectionTools = new DriveConnectionTools(Kernel, ProtocolsManager, Drive);
            DriveDevice.RegisterDeviceService(DriveTransferService.UploadServiceId, new DriveTransferService(this, true));
            DriveDevice.RegisterDeviceService(DriveTransferService.DownloadServiceId, new DriveTransferService(this, false));
            DriveDevice.RegisterDeviceService(DriveBasicModeUploadService.ServiceId, new DriveBasicModeUploadService(this));
            DriveDevice.CreateDefaultServices(typeof(ServiceTools).Assembly);

            CommandPanel("Command_Stop").ValueChanged += (sender, command) =>
            {
                if (command.AsBoolean())
                {
                    Drive.StopMotor();
                    CommandPanel("State_Running").ChangeFrom(this, false);
                    command.ChangeFrom(this, false);
                }
            };
            CommandPanel("Command_Disconnect").ValueChanged += (sender, command) =>
            {
                if (command.AsBoolean())
                {
                    Disconnect();
                    command.ChangeFrom(this, false);
                }
            };
        }

        /// <summary>A command or state attribute of the host's command panel.</summary>
        public IAttribute CommandPanel(string parameterId)
        {
            return EnvironmentParametersManager.GetAttribute(string.Format(CultureInfo.InvariantCulture, _CommandPanelPath, parameterId));
        }

        /// <summary>The command panel's run command: the drive runs the motor at that frequency.</summary>
        public void RunMotor(ushort frequency)
        {
            Drive.StartMotor(frequency);
            CommandPanel("State_Running").ChangeFrom(this, true);
        }

        /// <summary>Closes the connection to the drive: the synchronized mode ends and State_IsConnected is cleared.</summary>
        public void Disconnect()
        {
            if (SystemDevice.IsInSynchroMode)
            {
                EndSynchronizedMode();
            }
            if (ServiceTools.DeviceIsLocked)
            {
                ServiceTools.UnlockDevice();
            }
            if (ServiceTools.IsConnected)
            {
                ServiceTools.Disconnect();
            }
            CommandPanel("State_IsConnected").ChangeFrom(this, false);
        }

        /// <summary>The system device's "Disconnect" service.</summary>
        private class DisconnectService : ISynchronousInternalService
        {
            private readonly DriveHost host;

            public DisconnectService(DriveHost host)
            {
                this.host = host;
            }

            public object[] Execute(params object[] args)
            {
                host.Disconnect();
                return new object[] { true };
            }
        }

        private const string _SynchronizedStatePath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";

        /// <summary>
        /// The drive DTM's connect in synchronized mode: creates the kernel's synchronized mode
        /// manager when there is none, starts its management and marks the mode synchronized.
        /// </summary>
        public bool StartSynchronizedMode()
        {
            SynchronizedModeManager manager = SynchronizedModeManager._GetSynchronizedModeManager(Kernel);
            if (manager == null)
            {
                manager = new SynchronizedModeManager(Kernel);
                Kernel.ServicesManager.ExecuteInternalService(DtmStorage._ServiceId, TransferType.Store, SynchronizedModeManager._SynchronizedModeManagerDataId, manager, false);
            }
            bool started = manager.StartSynchronizedModeManagement();
            EnvironmentParametersManager.GetAttribute(_SynchronizedStatePath).ChangeFrom(this, started ? 1u : 0u);
            SystemDevice.IsInSynchroMode = started;
            CommandPanel("State_IsConnected").ChangeFrom(this, started);
            return started;
        }

        /// <summary>The drive DTM's end of the synchronized mode.</summary>
        public bool EndSynchronizedMode()
        {
            EnvironmentParametersManager.GetAttribute(_SynchronizedStatePath).ChangeFrom(this, 0u);
            SystemDevice.IsInSynchroMode = false;
            SynchronizedModeManager manager = SynchronizedModeManager._GetSynchronizedModeManager(Kernel);
            return manager != null && manager.EndSynchronizedModeManagement();
        }

        /// <summary>A ServiceTools of the drive device on the simulated drive.</summary>
        public DriveServiceTools CreateServiceTools(ServiceTools.IExternalContext externalContext)
        {
            return new DriveServiceTools(DriveDevice, Drive, externalContext);
        }

        private static string DataPath(string dataFileName)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(DriveHost).Assembly.Location), "Data", dataFileName);
        }

        private T LoadParametersManager<T>(T parametersManager, string dataFileName) where T : ParametersManagerBrick
        {
            using (StreamReader reader = new StreamReader(DataPath(dataFileName)))
            {
                parametersManager.Load(reader);
            }
            Kernel.RegisterElement(parametersManager.Id, parametersManager);
            return parametersManager;
        }
    }
}
