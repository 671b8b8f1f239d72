/*
 * Answers ServiceTools.IExternalContext for the default communication services by reporting
 * whether an ongoing data transfer must stop. The answer comes from the SynchronizedModeManager
 * tied to the kernel, which is looked up on first use and cached.
 */
using System;

using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Connect;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// Implementation of interface <see cref="ServiceTools.IExternalContext"/> to comply to default communication services.
    /// </summary>
    public class ServiceToolsExternalContextDefault : ServiceTools.IExternalContext
    {
        private const string _FunctionNameServiceToolsExternalContextDefault = "ServiceToolsExternalContextDefault";
        private const string _ParameterNameKernel = "kernel";
        private const string _ErrorMsgParameterCanNotBeNull = "{0}-{1} : parameter \"{2}\" can not be null.";

        private SynchronizedModeManager synchronizedModeManager;
        private readonly IKernel kernel;

        /// <summary>
        /// Builds a new <see cref="ServiceToolsExternalContextDefault"/> instance.
        /// </summary>
        /// <param name="kernel"> Current <see cref="IKernel"/> instance.</param>
        public ServiceToolsExternalContextDefault(IKernel kernel)
        {
            // Stored as given; the kernel is only used later to look up the synchronized mode
            // manager.
            this.kernel = kernel;
        }

        /// <summary>
        /// Returns current <see cref="SynchronizedModeManager"/> instance.
        /// </summary>
        protected SynchronizedModeManager SynchronizedModeManager
        {
            get
            {
                // The lookup runs on first access. If it returns null, nothing is cached, so the
                // next access tries again.
                if (synchronizedModeManager == null)
                {
                    synchronizedModeManager = SynchronizedModeManager._GetSynchronizedModeManager(Kernel);
                }

                return synchronizedModeManager;
            }
        }

        /// <summary>
        /// Returns current <see cref="IKernel"/> instance.
        /// </summary>
        protected IKernel Kernel
        {
            get
            {
                return kernel;
            }
        }

        /// <see cref="ServiceTools.IExternalContext.HasToStopDataTransfer"/>
        public bool HasToStopDataTransfer
        {
            get
            {
                Boolean _hasToStopDataTransfer = false;
                // The result is false when there is no manager or it is not managing. Otherwise it
                // reports whether a stop of synchronized mode was requested.
                if (SynchronizedModeManager != null && SynchronizedModeManager.IsManaging == true)
                {
                    _hasToStopDataTransfer = SynchronizedModeManager.IsStopSynchronizedModeRequested;
                }
                return _hasToStopDataTransfer;
            }
        }
    }
}
