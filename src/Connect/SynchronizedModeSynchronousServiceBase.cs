/*
 * Base class for synchronous services that read synchronized-mode information. The constructor
 * takes the kernel from the owner, which must be an IDeviceBrick, and builds a
 * SynchronizedModeTools object for it. Each protected property then forwards to that tools object.
 * When the tools have been set to null, the properties fall back to null or false instead of
 * throwing.
 */
using System;

using DD.SysDev.Architecture;

using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Connect
{
    public abstract class SynchronizedModeSynchronousServiceBase : SynchronousService
    {
        // ==============================================================
        // Constantes
        private const String _FunctionNameSynchronizedModeManager = "SynchronizedModeManager";

        private const String _ErrorMsgCanNotFindSynchronizedModeManager = "{0}-{1} : can not find synchronized mode manager.";

        private SynchronizedModeTools synchronizedModeTools;

        // ==============================================================
        protected SynchronizedModeSynchronousServiceBase(String serviceId, IServiceOwner serviceOwner) : base(serviceId, serviceOwner)
        {
            // The direct cast throws InvalidCastException when the owner is not an IDeviceBrick.
            // The kernel is assigned here, before the tools object is created with it.
            kernel = ((IDeviceBrick)serviceOwner).Kernel;
            this.SynchronizedModeTools = new SynchronizedModeTools(this.kernel);
        }

        // ==============================================================
        protected SynchronizedModeTools SynchronizedModeTools
        {
            get { return synchronizedModeTools; }
            // A subclass may replace the tools or set them to null, so every property below checks
            // for null on each access.
            set { synchronizedModeTools = value; }
        }

        protected SynchronizedModeManager SynchronizedModeManager
        {
            get 
            {
                SynchronizedModeManager synchronizedModeManager = null;

                if (this.SynchronizedModeTools != null)
                {
                    // The result is null either when there are no tools or when the tools object
                    // itself yields no manager.
                    synchronizedModeManager = this.SynchronizedModeTools.SynchronizedModeManager;
                }

                return synchronizedModeManager; 
            }
        }

        protected Boolean SynchronizedModeEndRequested
        {
            get
            {
                Boolean synchronizedModeEndRequested = false;

                if (this.SynchronizedModeTools != null)
                {
                    // False also comes back when no tools exist, and callers cannot tell that
                    // apart from no end request.
                    synchronizedModeEndRequested = this.SynchronizedModeTools.SynchronizedModeEndRequested;
                }

                return synchronizedModeEndRequested;
            }
        }

        /// <summary>
        /// Virtual, so a subclass may supply its own communication state in place of the tools'
        /// value.
        /// </summary>
        protected virtual CommunicationStateData GlobalCommunicationData
        {
            get
            {
                CommunicationStateData globalCommunicationData = null;

                if (this.SynchronizedModeTools != null)
                {
                    globalCommunicationData = this.SynchronizedModeTools.GlobalCommunicationData;
                }

                return globalCommunicationData;
            }
        }

        /// <summary>
        /// Virtual like GlobalCommunicationData; false is returned when no tools exist.
        /// </summary>
        protected virtual Boolean HasGlobalCommunicationLoss
        {
            get
            {
                Boolean globalCommunicationLoss = false;

                if (this.SynchronizedModeTools != null)
                {
                    globalCommunicationLoss = this.SynchronizedModeTools.HasGlobalCommunicationLoss;
                }

                return globalCommunicationLoss;
            }
        }

        protected ServiceTools.IExternalContext ServiceToolsExternalContext
        {
            get
            {
                ServiceTools.IExternalContext externalContext = null;

                if (this.SynchronizedModeTools != null)
                {
                    externalContext = this.SynchronizedModeTools.ServiceToolsExternalContext;
                }

                return externalContext;
            }

            set
            {
                // Without tools the value is dropped silently, and the getter keeps returning
                // null.
                if (this.SynchronizedModeTools != null)
                {
                    this.SynchronizedModeTools.ServiceToolsExternalContext = value;
                }
            }
        }

        // ==============================================================
    }
}
