// Stand-in for the framework's device bricks (DD.*): devices in slots below their parent, each
// with its kernel, parameters manager and protocols manager.
using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using ParametersManager.Architecture;

namespace DD.ProtMgr.Architecture
{
    /// <summary>What a device sees of its protocols manager.</summary>
    public interface IProtocolsManagerPort
    {
    }

    public class ProtocolsManagerBrick : IProtocolsManagerPort
    {
    }
}

namespace DD.SysDev.Architecture
{
    using DD.ProtMgr.Architecture;

    public interface IDeviceBrick
    {
        IKernel Kernel { get; }
        IParametersManagerPort ParametersManager { get; }
        IProtocolsManagerPort ProtocolsManager { get; }
        IDeviceBrick ParentDevice { get; }
        IDictionary<string, IDeviceBrick> SubDevices { get; }
        string SlotId { get; }
    }

    public class DeviceBrick : IDeviceBrick, ArchitectureLayer.Services.IServiceOwner
    {
        /// <summary>The device's parameters manager, as the framework hands it to its services.</summary>
        public ParametersManagerBrick parametersManager;
        private readonly Dictionary<string, IDeviceBrick> subDevices = new Dictionary<string, IDeviceBrick>();

        public DeviceBrick(IKernel kernel, string slotId, ParametersManagerBrick parametersManager, IProtocolsManagerPort protocolsManager)
        {
            Kernel = kernel;
            SlotId = slotId;
            this.parametersManager = parametersManager;
            ProtocolsManager = protocolsManager;
        }

        public IKernel Kernel { get; private set; }
        public string SlotId { get; private set; }
        public IParametersManagerPort ParametersManager { get { return parametersManager == null ? null : parametersManager.parameterManagerPort; } }
        public IProtocolsManagerPort ProtocolsManager { get; private set; }
        public IDeviceBrick ParentDevice { get; private set; }
        public IDictionary<string, IDeviceBrick> SubDevices { get { return subDevices; } }

        /// <summary>Puts a device in a slot below this one.</summary>
        public void AddSubDevice(DeviceBrick device)
        {
            device.ParentDevice = this;
            subDevices[device.SlotId] = device;
        }
    }
}
