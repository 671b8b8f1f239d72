// Stand-in for the framework's device bricks (DD.*): devices in slots below their parent, each
// with its kernel, parameters managers, protocols manager and services run by id; the system
// device at the root with its functions manager, which shows the dialogs registered for panels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using GUILibraryInterfaces.DialogBox;
using ParametersManager.Architecture;

namespace DD.ProtMgr.Architecture
{
    /// <summary>What a device sees of its protocols manager.</summary>
    public interface IProtocolsManagerPort
    {
        bool IsInTimeout();
    }

    public class ProtocolsManagerBrick : IProtocolsManagerPort
    {
        /// <summary>Whether the protocol waits for a drive that does not answer.</summary>
        public bool InTimeout { get; set; }

        public bool IsInTimeout()
        {
            return InTimeout;
        }
    }
}

namespace DD.SysDev.Architecture
{
    using DD.ProtMgr.Architecture;

    public interface IDeviceBrick : IServiceOwner
    {
        IParametersManagerPort ParametersManager { get; }
        IProtocolsManagerPort ProtocolsManager { get; }
        IDeviceBrick ParentDevice { get; }
        IDictionary<string, IDeviceBrick> SubDevices { get; }
        string SlotId { get; }
        bool SynchronousServiceExists(string serviceId);
        object[] ExecuteSynchronousDeviceService(string serviceId, params object[] arguments);
    }

    public class DeviceBrick : IDeviceBrick
    {
        /// <summary>The device's parameters managers, as the framework hands them to its services.</summary>
        public ParametersManagerBrick parametersManager;
        public ParametersManagerBrick extraDataParametersManager;
        private readonly Dictionary<string, IDeviceBrick> subDevices = new Dictionary<string, IDeviceBrick>();
        private readonly ServicesById services = new ServicesById();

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

        public ParametersManagerBrick ExtraDataParametersManager { get { return extraDataParametersManager; } }

        public void RegisterDeviceService(string serviceId, ISynchronousInternalService service)
        {
            services.Register(serviceId, service);
        }

        public bool SynchronousServiceExists(string serviceId)
        {
            return services.Contains(serviceId);
        }

        /// <summary>Runs a service of the device by id: null when it has none of that id.</summary>
        public object[] ExecuteSynchronousDeviceService(string serviceId, params object[] arguments)
        {
            return services.Execute(serviceId, arguments);
        }

        /// <summary>Runs a service of the device on another thread and tells the launcher its result.</summary>
        public void ExecuteAsynchronousDeviceService(string serviceId, IAsynchronousServiceLauncher launcher, params object[] arguments)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                object[] result = ExecuteSynchronousDeviceService(serviceId, arguments);
                if (launcher != null)
                {
                    launcher.NotifyAsynchronousServiceExecutionFinished(serviceId, this, result);
                }
            });
        }

        /// <summary>
        /// Finds the services marked [DefaultService(true)] in these assemblies, creates each with
        /// this device as owner, and registers it under its id, as the framework does.
        /// </summary>
        public void CreateDefaultServices(params Assembly[] assemblies)
        {
            foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                DefaultServiceAttribute marker = (DefaultServiceAttribute)Attribute.GetCustomAttribute(type, typeof(DefaultServiceAttribute));
                ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { GetType() }, null)
                    ?? type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(DeviceBrick) }, null);
                if (marker != null && marker.IsDefaultService && !type.IsAbstract && constructor != null)
                {
                    SynchronousService service = (SynchronousService)constructor.Invoke(new object[] { this });
                    RegisterDeviceService(service.Id, service);
                }
            }
        }

        /// <summary>Puts a device in a slot below this one.</summary>
        public void AddSubDevice(DeviceBrick device)
        {
            device.ParentDevice = this;
            subDevices[device.SlotId] = device;
        }
    }
}

namespace DD.SysDev.Architecture
{
    using DD.FM.Architecture;
    using DD.ProtMgr.Architecture;

    /// <summary>The root device: the system, with its functions manager and the synchronized mode flag.</summary>
    public class SystemDeviceBrick : DeviceBrick
    {
        public FunctionsManagerBrick functionManager;

        public SystemDeviceBrick(IKernel kernel, string slotId, ParametersManagerBrick parametersManager, IProtocolsManagerPort protocolsManager)
            : base(kernel, slotId, parametersManager, protocolsManager)
        {
        }

        public bool IsInSynchroMode { get; set; }
    }
}

namespace DD.FM.Architecture
{
    /// <summary>
    /// Shows the dialog registered for a panel and answers the button pressed, as the int of its
    /// DialogResult; with none registered it answers Cancel. Every request is recorded.
    /// </summary>
    public class FunctionsManagerBrick
    {
        private readonly Dictionary<string, Func<PSDialogBoxStandard>> dialogs = new Dictionary<string, Func<PSDialogBoxStandard>>();

        public readonly List<KeyValuePair<string, object[]>> DialogRequests = new List<KeyValuePair<string, object[]>>();
        public readonly List<string> ExecutedFunctionIds = new List<string>();

        public void RegisterDialog(string panelId, Func<PSDialogBoxStandard> createDialog)
        {
            lock (dialogs) { dialogs[panelId] = createDialog; }
        }

        public object[] DisplayComplexDialogBox(string panelId, params object[] userData)
        {
            Func<PSDialogBoxStandard> createDialog;
            lock (dialogs)
            {
                DialogRequests.Add(new KeyValuePair<string, object[]>(panelId, userData));
                dialogs.TryGetValue(panelId, out createDialog);
            }
            DialogResult pressed = DialogResult.Cancel;
            if (createDialog != null)
            {
                using (PSDialogBoxStandard dialog = createDialog())
                {
                    dialog.SetUserData(userData);
                    pressed = dialog.ShowDialog();
                }
            }
            return new object[] { (int)pressed };
        }

        /// <summary>The same as DisplayComplexDialogBox, for a dialog shown without its frame.</summary>
        public object[] DisplayComplexDialogBoxNoBorder(string panelId, params object[] userData)
        {
            return DisplayComplexDialogBox(panelId, userData);
        }

        public void ExecuteFunctionId(string functionId, object caller)
        {
            lock (dialogs) { ExecutedFunctionIds.Add(functionId); }
        }
    }
}
