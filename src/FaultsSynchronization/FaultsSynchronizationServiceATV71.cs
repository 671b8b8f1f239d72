/*
 * Adds two-step descriptor creation and the path and source reads it needs to the fault service.
 * The configuration path is kept as three ids whose setters rebuild FaultsConfigurationFullPath,
 * which the current-faults subclass passes to CreateFaults. For each fault parameter,
 * CreateAndFillFaultDescriptor asks the subclass to create a descriptor-and-setter pair and then
 * to fill it, and hands the descriptor back to CreateFault only if filling succeeded.
 * GetSourceValues passes the requested source ids and the RAM configuration of the current domain
 * to ServiceTools.ReadFunctions.
 */
using ArchitectureLayer.Architecture;
using System.Collections.Generic;
using System.Globalization;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization
{
    public abstract class FaultsSynchronizationServiceATV71 : FaultsSynchronizationService
    {
        #region private constants

        /// <summary>
        /// The {0} slot takes Kernel.DomainId in GetSourceValues, so the path addresses the RAM
        /// configuration of the current domain.
        /// </summary>
        private const string _RamConfigurationPath = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel|MDL#DeviceParameters|CFG#RAM";

        #endregion

        #region private constants

        private string faultsParametersManagerId = string.Empty;

        private string faultsModelId = "DeviceParameters";

        private string faultsConfigurationId = string.Empty;

        /// <summary>
        /// Stays empty until an id setter or the path setter runs, and CreateFaults reports an
        /// empty path as an error.
        /// </summary>
        private string faultsConfigurationFullPath = string.Empty;


        private const string _FunctionNameFaultsSynchronizationServiceATV71 = "FaultsSynchronizationServiceATV71";
        private const string _FunctionNameCreateAndFillFaultDescriptor = "CreateAndFillFaultDescriptor";
        private const string _ParameterNameServiceTools = "serviceTools";
        private const string _ParameterNameFaultDescriptionParameter = "faultDescriptionParameter";
        private const string _ErrorMsgParameterCanNotBeNull = "{0}-{1} : parameter \"{2}\" can not be null.";
        private const string _ErrorMsgErrorWhileFillingFaultStateDescriptor = "{0}-{1} : error while filling fault state descriptor \"{2}\". It will not be taken in account.";

        #endregion

        #region private attributes

        private readonly ServiceTools serviceTools;

        #endregion

        #region protected methods

        /// <summary>
        /// May return null; CreateAndFillFaultDescriptor then returns null without reporting.
        /// </summary>
        protected abstract FaultDescriptorAndSetter CreateFaultDescriptorAndSetter(IParameter faultDescriptionParameter);

        /// <summary>
        /// A false makes CreateAndFillFaultDescriptor drop the descriptor and raise a hard error
        /// naming the parameter.
        /// </summary>
        protected abstract bool FillFaultDescriptor(FaultDescriptorAndSetter faultDescriptorSetter, IParameter faultDescriptionParameter);

        #endregion

        #region protected constructors

        public FaultsSynchronizationServiceATV71(IKernel kernel, ServiceTools serviceTools) : base(kernel)
        {
            this.serviceTools = serviceTools;
        }


        #endregion

        #region protected properties

        protected ServiceTools ServiceTools
        {
            get { return serviceTools; }
        }


        #endregion

        #region protected class

        /// <summary>
        /// Holds the descriptor that gets registered and the setter that gets filled, both fixed at
        /// construction. They may be the same object, as in the current-faults subclass, where
        /// filling the setter also fills the descriptor.
        /// </summary>
        protected class FaultDescriptorAndSetter
        {
            public FaultDescriptorAndSetter(IStateDescriptor stateDescriptor, IStateSetter stateSetter)
            {
                this.stateDescriptor = stateDescriptor;
                this.stateSetter = stateSetter;
            }

            private readonly IStateDescriptor stateDescriptor;

            public IStateDescriptor StateDescriptor
            {
                get { return stateDescriptor; }
            }

            private readonly IStateSetter stateSetter;

            public IStateSetter StateSetter
            {
                get { return stateSetter; }
            }
        }


        #endregion

        #region private methods

        /// <summary>
        /// Builds the path from the parameters manager id followed by MDL and CFG nodes made from
        /// the model and configuration ids; it runs on every id setter, so the path reflects the
        /// latest value of all three.
        /// </summary>
        private void ComputeFaultsConfigurationFullPath()
        {
            var nodeArray = new[] { FaultsParametersManagerId,
                                    ElementPath._CreateNode("MDL", FaultsModelId),
                                    ElementPath._CreateNode("CFG", FaultsConfigurationId),
                                };
            FaultsConfigurationFullPath = ElementPath._CreatePathFromNodes(nodeArray);
        }


        #endregion

        #region public properties
  
        public string FaultsParametersManagerId
        {
            get { return faultsParametersManagerId; }
            set
            {
                faultsParametersManagerId = value;
                ComputeFaultsConfigurationFullPath();
            }
        }
        public string FaultsModelId
        {
            get { return faultsModelId; }
            set
            {
                faultsModelId = value;
                ComputeFaultsConfigurationFullPath();
            }
        }

        public string FaultsConfigurationId
        {
            get { return faultsConfigurationId; }
            set
            {
                faultsConfigurationId = value;
                ComputeFaultsConfigurationFullPath();
            }
        }

        /// <summary>
        /// Has a plain setter: a value written here lasts only until one of the three id setters
        /// recomputes it.
        /// </summary>
        public string FaultsConfigurationFullPath
        {
            get { return faultsConfigurationFullPath; }
            set { faultsConfigurationFullPath = value; }
        }

        #endregion

        #region protected methods overrides

        /// <summary>
        /// Returns the filled descriptor or null. A null parameter and a failed fill each raise a
        /// hard error; a null pair from CreateFaultDescriptorAndSetter returns null without a
        /// message. Because of the null check here, FillFaultDescriptor gets a non-null parameter
        /// from this call.
        /// </summary>
        protected override IStateDescriptor CreateAndFillFaultDescriptor(IParameter faultDescriptionParameter)
        {
            IStateDescriptor result = null;
            if (faultDescriptionParameter != null)
            {
                var faultDescriptorSetter = CreateFaultDescriptorAndSetter(faultDescriptionParameter);
                if (faultDescriptorSetter != null)
                {
                    var faultDescriptorFilled = FillFaultDescriptor(faultDescriptorSetter, faultDescriptionParameter);
                    if (faultDescriptorFilled)
                    {
                        result = faultDescriptorSetter.StateDescriptor;
                    }
                    else
                    {
                        var errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgErrorWhileFillingFaultStateDescriptor,
                            GetType().FullName, _FunctionNameCreateAndFillFaultDescriptor, faultDescriptionParameter.Id);
                        // send an error message
                        if (Kernel != null)
                        {
                            Kernel.ServicesManager.NotifyError(ErrorLevel.HardError, errorMessage);
                        }
                    }
                }
            }
            else
            {
                var errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull,
                    GetType().FullName, _FunctionNameCreateAndFillFaultDescriptor, _ParameterNameFaultDescriptionParameter);
                // send an error message
                if (Kernel != null)
                {
                    Kernel.ServicesManager.NotifyError(ErrorLevel.HardError, errorMessage);
                }
            }
            return result;
        }

        /// <summary>
        /// The path is rebuilt on each call from the kernel's current DomainId; for example, domain
        /// id D gives D#DEV#Drive#DeviceModule.CD.ParameterModel|MDL#DeviceParameters|CFG#RAM. The
        /// result is the dictionary from serviceTools.ReadFunctions for the given ids, or null.
        /// </summary>
        protected override IDictionary<string, object> GetSourceValues(IList<string> sourceParameterIds)
        {
            IDictionary<string, object> result = null;

            // get ram configuration
            var ramConfigurationFullPath = string.Format(_RamConfigurationPath, Kernel.DomainId);
            var ramConfigurationElement = ParametersManagerTools._GetElement(Kernel, ramConfigurationFullPath);
            // The as-cast maps a missing element, or one of another type, to null, which leaves
            // the result null.
            var ramConfiguration = ramConfigurationElement as IConfiguration;

            if (ramConfiguration != null)
            {
                result = serviceTools.ReadFunctions(sourceParameterIds, ramConfiguration);
            }


            return result;
        }
        #endregion
    }

}
