/*
 * Answers synchronized-mode questions for one kernel. It looks up the synchronized mode manager
 * and the shared communication state data the first time they are needed and keeps them. It
 * reports whether an end of synchronized mode was requested or communication was lost. The static
 * _IsSynchronized reads a state attribute from the extra-data parameter model of the kernel's
 * domain and treats any nonzero value as synchronized. A lookup that finds nothing leaves its
 * field null, so the next access tries again, and each boolean query returns false when its source
 * is absent.
 */
using System;

using ArchitectureLayer.Architecture;






using System.Globalization;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Services.Common.Common.DataStorageTools;
using ParametersManager.Architecture;



namespace ATV71Dtm.Drive.DeviceServices.Common.Connect
{
    public class SynchronizedModeTools
    {
        private const string _FunctionNameSynchronizedModeTools = "SynchronizedModeTools";
        private const string _FunctionNameSynchronizedModeManager = "SynchronizedModeManager";
        private const string _ParameterNameKernel = "kernel";
        private const string _ErrorMsgParameterCanNotBeNull = "{0}-{1} : parameter \"{2}\" can not be null.";
        private const string _ErrorMsgCanNotFindSynchronizedModeManager = "{0}-{1} : can not find synchronized mode manager.";

        /// <summary>
        /// A state attribute equal to this value means not synchronized; any other value counts as
        /// synchronized.
        /// </summary>
        private const uint _NotSynchronizedValue = 0x0000; // no synchronized
        /// <summary>
        /// {0} is filled with kernel.DomainId, so domain "D1" gives
        /// "D1#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel".
        /// </summary>
        private const string _ExtraDataParametersManagerRelativePathFormat = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        public const string _SynchronizedStateAttributePath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";

        private SynchronizedModeManager synchronizedModeManager;

        private CommunicationStateData globalCommunicationData;
        /// <summary>
        /// Keeps the context built at construction, even after ServiceToolsExternalContext is
        /// replaced through its setter.
        /// </summary>
        private readonly ServiceToolsExternalContextDefault serviceToolsExternalContextDefault;
        private ServiceTools.IExternalContext serviceToolsExternalContext;

        private readonly IKernel kernel;

        public SynchronizedModeTools(IKernel kernel)
        {
            this.kernel = kernel;
            serviceToolsExternalContextDefault = new ServiceToolsExternalContextDefault(kernel);
            // Installs the default context so the property is non-null until a caller assigns
            // another one.
            ServiceToolsExternalContext = serviceToolsExternalContextDefault;
        }

        public SynchronizedModeManager SynchronizedModeManager
        {
            get
            {
                if (this.synchronizedModeManager == null)
                {
                    // A null result is not remembered, so every access repeats this lookup until a
                    // manager is found.
                    this.synchronizedModeManager = SynchronizedModeManager._GetSynchronizedModeManager(this.kernel);
                    if (this.synchronizedModeManager == null)
                    {
                        string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotFindSynchronizedModeManager, this.GetType().FullName,
                            _FunctionNameSynchronizedModeManager);
                    }
                }
                return this.synchronizedModeManager;
            }
        }

        public bool SynchronizedModeEndRequested
        {
            get
            {
                // This goes through the lazy property; with no synchronized mode manager, no end
                // is requested.
                SynchronizedModeManager synchronizedModeManager = this.SynchronizedModeManager;
                return synchronizedModeManager != null && synchronizedModeManager.IsStopSynchronizedModeRequested;
            }
        }

        public virtual CommunicationStateData GlobalCommunicationData
        {
            get
            {
                if (this.globalCommunicationData == null)
                {
                    // The as-cast yields null when the stored object is not a
                    // CommunicationStateData, and the lookup is then retried on the next access.
                    this.globalCommunicationData = DataStorageTools._GetDtmData(this.kernel, "GlobalCommunicationData") as CommunicationStateData;
                }
                return this.globalCommunicationData;
            }
        }

        public virtual bool HasGlobalCommunicationLoss
        {
            get
            {
                bool hasGlobalCommunicationLoss = false;
                // The first property read fills the field, so the second read below returns the
                // same object without another storage lookup.
                if (GlobalCommunicationData != null)
                {
                    hasGlobalCommunicationLoss = GlobalCommunicationData.HasCommunicationLoss;
                }

                return hasGlobalCommunicationLoss;
            }
        }

        public ServiceTools.IExternalContext ServiceToolsExternalContext
        {
            get
            {
                return this.serviceToolsExternalContext;
            }
            set
            {
                serviceToolsExternalContext = value;
            }
        }

        /// <summary>
        /// Returns false for a null kernel, a missing parameter manager or a missing attribute; it
        /// uses no instance state.
        /// </summary>
        public static bool _IsSynchronized(IKernel kernel)
        {
            bool isSynchronized = false;
            if (kernel != null)
            {
                // extra data parameters path
                string extraDataParametersRelativePath = string.Format(CultureInfo.InvariantCulture, _ExtraDataParametersManagerRelativePathFormat, kernel.DomainId);

                // extra data parameters manager
                ParametersManagerBrick extraDataParametersManager = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(extraDataParametersRelativePath);
                if (extraDataParametersManager != null)
                {
                    // get synchronized state attribute
                    ParametersManager.Valorizations.Attributes.IAttribute synchronizedState = extraDataParametersManager.GetElement(_SynchronizedStateAttributePath) as ParametersManager.Valorizations.Attributes.IAttribute;
                    if (synchronizedState != null)
                    {
                        // The unboxing cast requires the attribute value to be a boxed uint; any
                        // other type throws InvalidCastException.
                        uint synchronizedStateValue = (uint)synchronizedState.AsObject();
                        // A value of 0x0001 makes this true, while 0x0000 leaves the result false.
                        if (synchronizedStateValue != _NotSynchronizedValue)
                        {
                            isSynchronized = true;
                        }
                    }
                }
            }

            return isSynchronized;
        }
    }
}
