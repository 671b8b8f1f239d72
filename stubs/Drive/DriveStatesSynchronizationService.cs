// Stand-in for the drive DTM's states synchronization service: a few states of the drive
// (MotorRunning from ETA, Velocity copied from RFR, RunningForward computed from those two
// states), the current faults and fault history managers, and the source values uploaded from
// the drive, or read from the states model for state sources.
using System.Collections.Generic;

using ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization;
using ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Parameters;

namespace DriveStandIn
{
    public class DriveStatesSynchronizationService : StatesSynchronizationService
    {
        private const ushort _EtaOperationEnabledMask = 0x0004;
        private const string _StatesPath = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#";
        private const string _DrivePath = "MDL#DeviceParameters|CFG#RAM|PRM#";
        private readonly DriveHost host;

        public DriveStatesSynchronizationService(DriveHost host)
            : base(host.DriveDevice, DriveHost.EnvironmentParametersManagerId)
        {
            this.host = host;
            ServiceTools = host.ServiceTools;
            CurrentFaults = new CurrentFaultsSynchronizationServiceATV71(Kernel, ServiceTools);
            CurrentFaults.FaultsParametersManagerId = DriveHost.DriveParametersManagerId;
            HistoryFaults = new HistoryFaultsSynchronizationServiceATV71(Kernel, ServiceTools);
            HistoryFaults.FaultsParametersManagerId = DriveHost.DriveParametersManagerId;
            AddStateComputationManager(CurrentFaults);
            AddStateComputationManager(HistoryFaults);
        }

        public CurrentFaultsSynchronizationServiceATV71 CurrentFaults { get; private set; }
        public HistoryFaultsSynchronizationServiceATV71 HistoryFaults { get; private set; }

        private class RunningForwardComputation : StateDescriptorGeneric.IComputation
        {
            public object ComputeState(IDictionary<string, object> untypedValues)
            {
                return untypedValues["running"] is bool && (bool)untypedValues["running"]
                    && untypedValues["velocity"] != null && (int)untypedValues["velocity"] > 0;
            }
        }

        protected override bool SetStateDescriptors()
        {
            IParameter eta = (IParameter)host.DriveParametersManager.GetElement(_DrivePath + "ETA");
            IParameter rfr = (IParameter)host.DriveParametersManager.GetElement(_DrivePath + "RFR");
            bool done = AddStateDescriptor(new StateDescriptorUIn16And(_StateIdMotorRunning, eta, _StateAttributeMotorRunning, _EtaOperationEnabledMask, _EtaOperationEnabledMask, true, Kernel));
            done &= AddStateDescriptor(new StateDescriptorSet(_StateIdVelocity, rfr, _StateAttributeVelocity, Kernel));
            StateDescriptorGeneric runningForward = new StateDescriptorGeneric(_StateIdRunningForward, _StateAttributeRunningForward, DriveHost.EnvironmentParametersManagerId, new RunningForwardComputation(), Kernel);
            runningForward.SetSourceParameterIds(new KeyValuePair<string, string>("running", _StateIdMotorRunning), new KeyValuePair<string, string>("velocity", _StateIdVelocity));
            return done && AddStateDescriptor(runningForward);
        }

        /// <summary>Drive parameters are read from the drive, states from the states model; a value that cannot be had is left out.</summary>
        protected override IDictionary<string, object> UploadSourceValues(IList<string> parameterIds)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (string parameterId in parameterIds)
            {
                IParameter driveParameter = host.DriveParametersManager.GetElement(_DrivePath + parameterId) as IParameter;
                IParameter stateParameter = host.EnvironmentParametersManager.GetElement(_StatesPath + parameterId) as IParameter;
                object value = driveParameter != null ? ServiceTools.ReadFunction(driveParameter)
                    : stateParameter != null ? stateParameter.GetAttribute("value").AsObject() : null;
                if (value != null)
                {
                    values[parameterId] = value;
                }
            }
            return values;
        }

        protected override void UpdateMultiConfigurationStates()
        {
        }

        protected override void UpdateMonitoringIOStates()
        {
        }

        protected override void UpdateChannelActivationParameters()
        {
        }
    }
}
