// Stand-in for the DTM framework's architecture layer (kernel, elements provider, services
// manager): just enough of the host for the library's code to run outside it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchitectureLayer.Architecture
{
    /// <summary>The host of one device type manager: its elements and its services.</summary>
    public interface IKernel
    {
        string DomainId { get; }
        IElementsProvider ElementsProvider { get; }
        IServicesManager ServicesManager { get; }
    }

    public interface IElementsProvider
    {
        void RegisterElement(string id, object element);
        bool ContainsElement(string id);
        object GetElement(string id);
        T GetElement<T>(string id) where T : class;
        IList<T> GetElements<T>() where T : class;
    }

    public interface IServicesManager
    {
        void RegisterSynchronousService(string id, ISynchronousInternalService service);
        bool SynchronousServiceRegistered(string id);
        object[] ExecuteInternalService(string id, params object[] args);
        void NotifyEvent(string name, object payload);
        void NotifyError(ArchitectureLayer.Services.ErrorLevel level, string message);
    }

    /// <summary>A service the services manager runs by id.</summary>
    public interface ISynchronousInternalService
    {
        object[] Execute(params object[] args);
    }

    /// <summary>Services kept by id and run by id.</summary>
    public class ServicesById
    {
        private readonly Dictionary<string, ISynchronousInternalService> services = new Dictionary<string, ISynchronousInternalService>();

        public void Register(string id, ISynchronousInternalService service)
        {
            lock (services) { services[id] = service; }
        }

        public bool Contains(string id)
        {
            lock (services) { return id != null && services.ContainsKey(id); }
        }

        /// <summary>Runs the service of that id: null when there is none.</summary>
        public object[] Execute(string id, object[] args)
        {
            ISynchronousInternalService service;
            lock (services)
            {
                if (id == null || !services.TryGetValue(id, out service))
                {
                    return null;
                }
            }
            return service.Execute(args);
        }
    }

    public class Kernel : IKernel, IElementsProvider, IServicesManager
    {
        private readonly Dictionary<string, object> elements = new Dictionary<string, object>();
        private readonly ServicesById services = new ServicesById();

        /// <summary>Events and errors notified to the host, in order, for a caller to read back.</summary>
        public readonly List<KeyValuePair<string, object>> NotifiedEvents = new List<KeyValuePair<string, object>>();
        public readonly List<KeyValuePair<ArchitectureLayer.Services.ErrorLevel, string>> NotifiedErrors = new List<KeyValuePair<ArchitectureLayer.Services.ErrorLevel, string>>();

        /// <summary>Raised for each notified event, on the notifier's thread.</summary>
        public event Action<string, object> EventNotified;

        public Kernel(string domainId)
        {
            DomainId = domainId;
        }

        public string DomainId { get; private set; }
        public IElementsProvider ElementsProvider { get { return this; } }
        public IServicesManager ServicesManager { get { return this; } }

        public void RegisterElement(string id, object element)
        {
            lock (elements) { elements[id] = element; }
        }

        public bool ContainsElement(string id)
        {
            lock (elements) { return id != null && elements.ContainsKey(id); }
        }

        public object GetElement(string id)
        {
            object element;
            lock (elements) { return id != null && elements.TryGetValue(id, out element) ? element : null; }
        }

        public T GetElement<T>(string id) where T : class
        {
            return GetElement(id) as T;
        }

        public IList<T> GetElements<T>() where T : class
        {
            lock (elements) { return elements.Values.OfType<T>().ToList(); }
        }

        public void RegisterSynchronousService(string id, ISynchronousInternalService service)
        {
            services.Register(id, service);
        }

        public bool SynchronousServiceRegistered(string id)
        {
            return services.Contains(id);
        }

        public object[] ExecuteInternalService(string id, params object[] args)
        {
            return services.Execute(id, args);
        }

        public void NotifyEvent(string name, object payload)
        {
            lock (NotifiedEvents) { NotifiedEvents.Add(new KeyValuePair<string, object>(name, payload)); }
            Action<string, object> handler = EventNotified;
            if (handler != null)
            {
                handler(name, payload);
            }
        }

        public void NotifyError(ArchitectureLayer.Services.ErrorLevel level, string message)
        {
            lock (NotifiedErrors) { NotifiedErrors.Add(new KeyValuePair<ArchitectureLayer.Services.ErrorLevel, string>(level, message)); }
        }
    }
}

namespace ArchitectureLayer.Services
{
    using System.Threading;
    using ArchitectureLayer.Architecture;

    public enum ErrorLevel
    {
        Warning,
        NonBlocking,
        HardError,
    }

    /// <summary>Names of the events the host is notified of.</summary>
    public static class EventsList
    {
        public const string OnReadyToReleaseProtocol = "OnReadyToReleaseProtocol";
    }

    /// <summary>What owns services: a device of a kernel.</summary>
    public interface IServiceOwner
    {
        IKernel Kernel { get; }
    }

    /// <summary>Is told when an asynchronous service it launched has finished.</summary>
    public interface IAsynchronousServiceLauncher
    {
        void NotifyAsynchronousServiceExecutionFinished(string serviceId, IServiceOwner owner, object[] result);
    }

    /// <summary>A service run by id: Execute runs DoExecute and answers its results.</summary>
    public abstract class SynchronousService : ISynchronousInternalService
    {
        protected IKernel kernel;

        protected SynchronousService(string serviceId, IServiceOwner serviceOwner)
        {
            Id = serviceId;
            kernel = serviceOwner == null ? null : serviceOwner.Kernel;
        }

        public string Id { get; private set; }

        public IKernel Kernel
        {
            get { return kernel; }
            protected set { kernel = value; }
        }

        public object[] Execute(params object[] args)
        {
            return DoExecute(args);
        }

        protected abstract object[] DoExecute(params object[] args);

        /// <summary>Called by the host when it is done with the service.</summary>
        public virtual void EndExecute()
        {
        }
    }

    /// <summary>A service run as Execute: DecodeParameters, then ExecuteService, then EncodeResult.</summary>
    public abstract class InputService : SynchronousService
    {
        protected InputService(string serviceId, IServiceOwner serviceOwner)
            : base(serviceId, serviceOwner)
        {
        }

        protected abstract object[] DecodeParameters(object[] parameters);
        protected abstract object[] ExecuteService(object[] parameters);
        protected abstract object[] EncodeResult(object[] parameters);

        protected override object[] DoExecute(params object[] args)
        {
            return EncodeResult(ExecuteService(DecodeParameters(args)));
        }
    }

    /// <summary>
    /// A service that runs RunOnce on its own thread every LoopPeriod until it is asked to stop:
    /// BeforeRun comes first (the loop runs only when it answers true), AfterRun last.
    /// </summary>
    public abstract class AsynchronousServiceLoop
    {
        protected IKernel kernel;
        protected readonly ManualResetEvent stopRequiredEvent = new ManualResetEvent(false);
        private Thread loopThread;

        protected AsynchronousServiceLoop(string serviceId, IServiceOwner serviceOwner)
        {
            kernel = serviceOwner == null ? null : serviceOwner.Kernel;
            LoopPeriod = 50;
        }

        public int LoopPeriod { get; set; }

        /// <summary>What AfterRun answered, once the loop is over.</summary>
        public object[] Result { get; private set; }

        public bool IsRunning
        {
            get { return loopThread != null && loopThread.IsAlive; }
        }

        public virtual bool BeforeRun(params object[] arguments)
        {
            return true;
        }

        /// <summary>One pass of the loop; false ends it.</summary>
        protected abstract bool RunOnce(params object[] arguments);

        public virtual object[] AfterRun(bool interupted, params object[] arguments)
        {
            return new object[] { true };
        }

        /// <summary>Starts the loop on its own thread.</summary>
        public void Start(params object[] arguments)
        {
            stopRequiredEvent.Reset();
            loopThread = new Thread(() =>
            {
                if (BeforeRun(arguments))
                {
                    bool interrupted = false;
                    while (!interrupted && RunOnce(arguments))
                    {
                        interrupted = stopRequiredEvent.WaitOne(LoopPeriod);
                    }
                    Result = AfterRun(interrupted, arguments);
                }
            });
            loopThread.IsBackground = true;
            loopThread.Start();
        }

        /// <summary>Asks the loop to stop and waits for its end.</summary>
        public void Stop()
        {
            stopRequiredEvent.Set();
            if (loopThread != null)
            {
                loopThread.Join();
            }
        }
    }
}

namespace ArchitectureLayer.Architecture.Attributes
{
    /// <summary>Marks a service that a device creates by itself and runs by id.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DefaultServiceAttribute : Attribute
    {
        public DefaultServiceAttribute(bool isDefaultService)
        {
            IsDefaultService = isDefaultService;
        }

        public bool IsDefaultService { get; private set; }
    }
}
