/*
 * Builds the current-faults service: each parameter of the configuration at
 * FaultsConfigurationFullPath becomes a descriptor whose source parameter and bit number come from
 * the two nested retrievers, with validation values 1, 0 and 2. The constructor sets the model and
 * configuration ids, and the base setters rebuild the path that InitializeFaults later reads. For
 * each fault, CreateFaultDescriptorAndSetter makes one object used as both descriptor and setter,
 * and FillFaultDescriptor fills it from the shared retrievers and the parameter's Status
 * attribute.
 */
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization
{
    public class CurrentFaultsSynchronizationServiceATV71 : FaultsSynchronizationServiceATV71
    {
        #region private constants

        private const string _FaultTargetAttributeId = "Status";

        private const uint _UpdateStep = 2;
        public const string _CurrentFaultsManagerId = "CurrentFaultsStateManager";

        #endregion
        /// <summary>
        /// Values line up with the descriptor's validation values: Active 1 is matching, Inactive 0
        /// is unmatching, Undefined 2 is error.
        /// </summary>
        protected enum FaultStatus : ushort
        {
            Inactive = 0,
            Active = 1,
            Undefined = 2
        }
        #region faults sources types



        /// <summary>
        /// Registers the fault parameter's SourcePath component under data id SourceParameter and
        /// resolves its value as an element path relative to the parameters manager, using the
        /// format below.
        /// </summary>
        public class StateSetterFaultSourceParameterRetriever : StateComputationManager.StateSetterBaseDataRetriever
        {
            #region public constants

            public const string _DataId = "SourceParameter";

            #endregion

            #region private constants

            private const string _DescriptorId = "SourceParameter";
            private const string _ComponentId = "SourcePath";
            private const ParametersManagerTools.PathType _DefaultPathType = ParametersManagerTools.PathType.ParametersManagerRelative;
            /// <summary>
            /// The single placeholder sits in the PRM node, so the resulting path names a parameter
            /// inside the RAM configuration of the DeviceParameters model.
            /// </summary>
            private const string _PathFormat = "MDL#DeviceParameters|CFG#RAM|PRM#{0}";

            #endregion

            #region public constructors

            /// <summary>
            /// Needs the kernel for its path value descriptor, so the service builds it in its
            /// constructor; a field initializer cannot see the constructor's kernel.
            /// </summary>
            public StateSetterFaultSourceParameterRetriever(IKernel kernel)
            {
                RegisterComponentDescriptor(new IdComponentDescriptor(_DataId, _ComponentId));
                StateComputationDataIdDescriptor = new StateComputationDataSingleIdDescriptor(_DataId);
                var computationValueDescriptor = new StateComputationDataElementPathValueDescriptor(_DefaultPathType, kernel);
                computationValueDescriptor.PathFormat = _PathFormat;
                StateComputationDataValueDescriptor = computationValueDescriptor;
            }
            #endregion
        }

        /// <summary>
        /// Registers the RegisterBit component under the same data id and uses a constant value
        /// descriptor, so no path or kernel is involved and a field initializer can build it.
        /// </summary>
        public class StateSetterFaultBitNumberRetriever : StateComputationManager.StateSetterBaseDataRetriever
        {
            #region public constants

            public const string _DataId = "RegisterBit";

            #endregion

            #region private constants

            private const string _DescriptorId = "RegisterBit";
            private const string _ComponentId = "RegisterBit";


            #endregion

            #region public constructors

            public StateSetterFaultBitNumberRetriever()
            {
                RegisterComponentDescriptor(new IdComponentDescriptor(_DataId, _ComponentId));
                StateComputationDataIdDescriptor = new StateComputationDataSingleIdDescriptor(_DataId);
                StateComputationDataValueDescriptor = new StateComputationDataConstantValueDescriptor();
            }

            #endregion
        }

        public class StateDescriptorFaultAndUnsignedShortValueDefault : StateComputationManager.StateDescriptorAndUnsignedShortValueBase<ushort>
        {
            #region private constants

            private const ushort _ValidationMatchingValue = 1;
            private const ushort _ValidationUnmatchingValue = 0;
            private const ushort _ValidationErrorValue = 2;

            #endregion

            #region methods overrides

            /// <summary>
            /// ValidationValue is copied from MaskValue after the base initialization, so it takes
            /// the mask as that step leaves it.
            /// </summary>
            public override void InitializeForComputing()
            {
                base.InitializeForComputing();
                ValidationValue = MaskValue;
            }

            #endregion

            #region public constructors

            public StateDescriptorFaultAndUnsignedShortValueDefault(string id)
                : base(id)
            {
                // These ids equal the retrievers' _DataId constants, which is how the data they
                // supply is matched to this descriptor; changing one side alone breaks that link.
                SourceParameterId = StateSetterFaultSourceParameterRetriever._DataId;
                BitNumberId = StateSetterFaultBitNumberRetriever._DataId;
                ValidationMatchingValue = _ValidationMatchingValue;
                ValidationUnmatchingValue = _ValidationUnmatchingValue;
                ValidationErrorValue = _ValidationErrorValue;
            }

            #endregion
        }
        #endregion
        #region private attributes

        private string faultsModelId = "DeviceParameters";

        private string faultsConfigurationId = "Faults";

        private readonly StateSetterFaultSourceParameterRetriever stateSetterFaultSourceParameterRetriever;

        private StateSetterFaultBitNumberRetriever stateSetterFaultBitNumberRetriever = new StateSetterFaultBitNumberRetriever();

        #endregion

        #region protected methods overrides

        /// <summary>
        /// Null in, null out; otherwise one instance fills both slots, so filling the setter in
        /// FillFaultDescriptor also fills the returned descriptor.
        /// </summary>
        protected override FaultDescriptorAndSetter CreateFaultDescriptorAndSetter(IParameter faultDescriptionParameter)
        {
            FaultDescriptorAndSetter result = null;
            if (faultDescriptionParameter != null)
            {
                var faultDescriptor = new StateDescriptorFaultAndUnsignedShortValueDefault(faultDescriptionParameter.Id);
                result = new FaultDescriptorAndSetter(faultDescriptor, faultDescriptor);
            }
            return result;
        }

        /// <summary>
        /// True only when _FillDatas succeeds and the parameter has a Status attribute; for
        /// example, _FillDatas true without Status gives false. Status is still stored as
        /// StaticStateAttribute when _FillDatas failed. The parameter is not null-checked here;
        /// CreateAndFillFaultDescriptor calls this only with a non-null one.
        /// </summary>
        protected override bool FillFaultDescriptor(FaultDescriptorAndSetter faultDescriptorSetter, IParameter faultDescriptionParameter)
        {
            var result = _FillDatas(faultDescriptorSetter.StateSetter, faultDescriptionParameter,
                stateSetterFaultSourceParameterRetriever, stateSetterFaultBitNumberRetriever, null);
            var targetAttributeFilled = false;

            var variableTargetAttribute = faultDescriptionParameter.GetAttribute(_FaultTargetAttributeId);
            if (variableTargetAttribute != null)
            {
                faultDescriptorSetter.StateSetter.StaticStateAttribute = variableTargetAttribute;
                targetAttributeFilled = true;
            }

            if (targetAttributeFilled == false)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The path overload reports an empty path or a missing configuration; its boolean result
        /// is dropped, so failures show only through the error notifications.
        /// </summary>
        protected override void InitializeFaults()
        {
            CreateFaults(FaultsConfigurationFullPath);
        }

        #endregion

        #region public constructors

        /// <summary>
        /// Each id setter rebuilds FaultsConfigurationFullPath; after both, it joins
        /// FaultsParametersManagerId, which stays empty unless set later, with MDL DeviceParameters
        /// and CFG Faults.
        /// </summary>
        public CurrentFaultsSynchronizationServiceATV71(IKernel kernel, ServiceTools serviceTools)
            : base(kernel, serviceTools)
        {
            Id = _CurrentFaultsManagerId;
            stateSetterFaultSourceParameterRetriever = new StateSetterFaultSourceParameterRetriever(kernel);
            FaultsModelId = faultsModelId;
            FaultsConfigurationId = faultsConfigurationId;
            UpdateStep = _UpdateStep;
        }

        #endregion


    }
}
