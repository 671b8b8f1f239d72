/*
 * Synchronizes the drive's history faults by specializing FaultsSynchronizationServiceATV71. The
 * constructor sets the service id, the model id and a configuration id format. InitializeFaults
 * then creates the faults of each history configuration. For each fault parameter,
 * CreateFaultDescriptorAndSetter builds one object that serves as both descriptor and setter, and
 * FillFaultDescriptor fills it through the shared StateSetterFaultSourceParameterRetriever. The
 * nested retriever resolves the fault's source parameter in the RAM configuration of the drive
 * parameters model.
 */
using System;
using System.Globalization;

using ArchitectureLayer.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Attributes;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization
{
    /// <summary>
    /// Service managing ATV71 history faults.
    /// </summary>
    public class HistoryFaultsSynchronizationServiceATV71 : FaultsSynchronizationServiceATV71
    {
        #region Private constants

        private const string _FaultsConfigurationIdFormat = "HistoryFaults-{0}";
        private const int _FaultsFirstConfigurationIndex = 1;
        /// <summary>
        /// The loop in InitializeFaults stops before this value, so it visits indices 1 through 8.
        /// </summary>
        private const int _FaultsConfigurationsCount = 9;

        /// <summary>
        /// Name of the attribute read from each fault description parameter as its static state
        /// source.
        /// </summary>
        private const string _FaultTargetAttributeId = "Value";

        #endregion

        /// <summary>
        /// Id <see cref="ParametersManager.Valorizations.IElement"/> of history faults state manager
        /// </summary>
        public const String _HistoryFaultsManagerId = "HistoryFaultsStateManager";

        /// <summary>
        /// Resolves to the Tools.ParametersManager constant "DeviceParameters", the same model
        /// named in the retriever's path format.
        /// </summary>
        private string faultsModelId = ConstantValues._DriveParametersModelId;
        private readonly StateSetterFaultSourceParameterRetriever stateSetterFaultSourceParameterRetriever;

        /// <see cref="FaultsSynchronizationServiceATV71.FaultsSynchronizationServiceATV71(IKernel, ServiceTools)"/>
        public HistoryFaultsSynchronizationServiceATV71(IKernel kernel, ServiceTools serviceTools) : base(kernel, serviceTools)
        {
            Id = _HistoryFaultsManagerId;
            // One retriever is built here and shared by every FillFaultDescriptor call.
            stateSetterFaultSourceParameterRetriever = new StateSetterFaultSourceParameterRetriever(kernel);

            FaultsModelId = faultsModelId;
            // The format keeps its {0} placeholder here; InitializeFaults later formats
            // FaultsConfigurationFullPath with each index.
            FaultsConfigurationId = _FaultsConfigurationIdFormat;
        }

        /// <see cref="FaultsSynchronizationServiceATV71.CreateFaultDescriptorAndSetter(IParameter)"/>
        protected override FaultDescriptorAndSetter CreateFaultDescriptorAndSetter(IParameter faultDescriptionParameter)
        {
            FaultDescriptorAndSetter _faultDescriptorSetter = null;
            // A null description parameter yields a null result instead of a descriptor.
            if (faultDescriptionParameter != null)
            {
                // The descriptor takes the parameter's id, and the same instance is passed twice
                // so that it acts as both descriptor and setter.
                var _stateDescriptor = new StateDescriptorFaultValueUpload(faultDescriptionParameter.Id);
                _faultDescriptorSetter = new FaultDescriptorAndSetter(_stateDescriptor, _stateDescriptor);
            }

            return _faultDescriptorSetter;
        }

        /// <see cref="FaultsSynchronizationServiceATV71.FillFaultDescriptor(FaultDescriptorAndSetter, IParameter)"/>
        protected override Boolean FillFaultDescriptor(FaultDescriptorAndSetter faultDescriptorSetter, IParameter faultDescriptionParameter)
        {
            // Any failure reported by _FillDatas is kept in _res; the static source below can
            // still set the attribute, but it cannot turn a false result back to true.
            Boolean _res = StateComputationManager._FillDatas(faultDescriptorSetter.StateSetter, faultDescriptionParameter, stateSetterFaultSourceParameterRetriever, null, null);

            // Static sources
            Boolean _staticSourceRetrieved = false;

            IAttribute _variableSource = faultDescriptionParameter.GetAttribute(_FaultTargetAttributeId);
            if (_variableSource != null)
            {
                faultDescriptorSetter.StateSetter.StaticStateAttribute = _variableSource;
                _staticSourceRetrieved = true;
            }

            // Without a "Value" attribute the fault has no static state source, so the fill is
            // reported as failed even if _FillDatas succeeded.
            if (_staticSourceRetrieved == false)
            {
                _res = false;
            }

            return _res;
        }

        /// <see cref="FaultsSynchronizationServiceATV71.InitializeFaults()"/>
        protected override void InitializeFaults()
        {
            // Build all faults
            for (Int32 _activeConfigurationIndex = _FaultsFirstConfigurationIndex; _activeConfigurationIndex < _FaultsConfigurationsCount; _activeConfigurationIndex++)
            {
                // InvariantCulture keeps the number culture-independent; index 3 puts "3" in place
                // of the path's {0}.
                string _faultsConfigurationFullPath = string.Format(CultureInfo.InvariantCulture, FaultsConfigurationFullPath, _activeConfigurationIndex);

                CreateFaults(_faultsConfigurationFullPath);
            }
        }

        /// <summary>
        /// Implement <see cref="ParametersManager.States.IState"/> to retrieve fault state value from drive.
        /// </summary>
        public class StateDescriptorFaultValueUpload : StateComputationManager.StateDescriptorUploadUnsignedShortValueDefault
        {
            /// <summary>
            /// Passed to the base class as this descriptor's default unsigned short value.
            /// </summary>
            private const UInt16 _DefaultValue = 0x00;

            /// <summary>
            /// Builds a new <see cref="StateDescriptorFaultValueUpload"/> instance.
            /// </summary>
            /// <param name="id">Id of this state descriptor.</param>
            public StateDescriptorFaultValueUpload(String id) : base(id, _DefaultValue)
            {
                // Links this descriptor to the data the retriever publishes under the same
                // "SourceParameter" id.
                SourceParameterId = StateSetterFaultSourceParameterRetriever._DataId;
            }
        }

        /// <summary>
        /// Retrieve a <see cref="IParameter"/> from a <see cref="IState"/>
        /// </summary>
        public class StateSetterFaultSourceParameterRetriever : StateComputationManager.StateSetterBaseDataRetriever
        {
            private const String _DescriptorId = "SourceParameter";
            private const String _ComponentId = "SourcePath";
            /// <summary>
            /// Same text as _DescriptorId; StateDescriptorFaultValueUpload uses this constant as
            /// its SourceParameterId.
            /// </summary>
            public const String _DataId = "SourceParameter";
            private const ParametersManagerTools.PathType _DefaultPathType = ParametersManagerTools.PathType.ParametersManagerRelative;
            /// <summary>
            /// The value descriptor fills {0}, which yields a parameter path under the RAM
            /// configuration of the DeviceParameters model.
            /// </summary>
            private const String _PathFormat = "MDL#DeviceParameters|CFG#RAM|PRM#{0}";

            /// <summary>
            /// Permit to identify the drive as the source of the <see cref="IState"/> value.
            /// </summary>
            /// <param name="kernel">Kernel.</param>
            public StateSetterFaultSourceParameterRetriever(IKernel kernel)
            {
                // Registers the "SourcePath" component under the descriptor id "SourceParameter".
                RegisterComponentDescriptor(new IdComponentDescriptor(_DescriptorId, _ComponentId));

                StateComputationDataIdDescriptor = new StateComputationDataSingleIdDescriptor(_DataId);

                StateComputationDataElementPathValueDescriptor _computationValueDescriptor = new StateComputationDataElementPathValueDescriptor(_DefaultPathType, kernel);
                _computationValueDescriptor.PathFormat = _PathFormat;

                // Assigned only after PathFormat is set, so the descriptor is complete when it is
                // installed.
                StateComputationDataValueDescriptor = _computationValueDescriptor;
            }
        }
    }
}
