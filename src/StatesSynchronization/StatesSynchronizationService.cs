using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.src.CompatibilityDialogBoxes;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations;
using ATV71Dtm.Drive.DeviceServices.Common;
using Ps2ParametersManager;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization
{
	/// <summary>
	/// This service represents a common service which computes the device states from sources parameter and fills state attributes.
	/// It is an abstract service. Each device can derive it to create his owns services.
	/// Defines all basic methods and services of the StatesSynchronizationService.
	/// </summary>
	public abstract class StatesSynchronizationService : ATV71Dtm.Drive.DeviceServices.Common.Connect.SynchronizedModeSynchronousServiceBase
	{
        #region constants

		#region internal (protected) constants

		#region general

		#region functions

		private const string _FunctionNameGetStateAttributeDefaultFullPath = "GetStateAttributeDefaultFullPath";
		private const string _FunctionNameGetStateAttributeDefaultPath = "_GetStateAttributeDefaultPath";
		private const string _FunctionNameGetDefaultStateAttribute = "_GetDefaultStateAttribute";
		private const string _FunctionNameComputeState = "ComputeState";

		#endregion

		#region parameters

		private const string _ParameterParameterId = "parameterId";
		private const string _ParameterNameParameter = "parameter";
		private const string _ParameterNameSourceParameter = "sourceParameter";
		private const string _ParameterNameKernel = "kernel";
		private const string _ParameterNameDestinationAttribute = "destinationAttribute";
		private const string _ParameterNameDestinationParameter = "destinationParameter";
		private const string _ParameterNameSourceParameterFullPath = "sourceParameterFullPath";
		private const string _ParameterNameDestinationParameterFullPath = "destinationParameterFullPath";

		#endregion

		#region error messages

		private const string _ErrorMsgParameterCanNotBeNull =
			"{0}-{1} : parameter \"{2}\" can not be null.";
		private const string _ErrorMsgParameterCanNotBeNullOrEmpty =
			"{0}-{1} : parameter \"{2}\" can not be null or empty.";
		private const string _ErrorMsgCanNotConvertValueForState =
			"{0}-{1} : can not convert a value for state \"{2}\".";
		private const string _ErrorMsgBadIndexInRetrievingFunctionParameter =
			"{0}-{1} : bad index in retrieving function parameter.";
		private const string _ErrorMsgCanNotRetrieveFunctionParameterOfIndex =
			"{0}-{1} : can not retrieve function parameter of index \"{2}\".";
		private const string _ErrorMsgCanNotConvertValueToExpectedType =
			"{0}-{1} : can not convert the value \"{2}\" of type \"{3}\" to expected type \"{4}\".";
		private const string _ErrorMsgNoUploadedValueForParameter =
			"{0}-{1} : no uploaded value for parameter \"{2}\".";
		private const string _ErrorMsgCanNotGetValueAttributeForParameter =
			"{0}-{1} : can not get the default value attribute for the parameter \"{2}\".";
		private const string _ErrorMsgCanNotGetParameterOfPath =
			"{0}-{1} : can not get the parameter of path \"{2}\".";
		private const string _ErrorMsgCanNotGetAttributeOfPath =
			"{0}-{1} : can not get the attribute of path \"{2}\".";
		private const string _ErrorMsgCanNotGetParameterOfId =
			"{0}-{1} : can not get the parameter of id \"{2}\".";

		#endregion

		#endregion

		#region service

		/// <summary>
		/// States synchronization service identifier.
		/// </summary>
		protected const string _ServiceId = "StatesSynchro";

		/// <summary>
		/// The index of the service argument which contains the time to wait before reading parameters in a protocol.
		/// </summary>
		private const int _BeforeRunWaitTimeArgumentIndex = 0;

		/// <summary>
		/// The default time to wait.
		/// </summary>
		private const int _DefaultWaitTime = 100;

		#endregion

		#region default state parameter

		private const string _DefaultStateParameterValueAttributeId = "value";

		#endregion

		#region synchronization service

		/// <summary>
		/// The index of the service argument which contains the synchronization start indicator.
		/// </summary>
        private const int _DoExecuteIsSynchronizationStartArgumentIndex = 0;

		#endregion

		#region fault synchronization service

		/// <summary>
		/// The call step for Faults update service.
		/// </summary>
		private const int _FaultsSynchronizationServiceCallStep = 5;

		/// <summary>
		/// The call tries reset for Faults update service.
		/// </summary>
		private const int _FaultsSynchronizationServiceCallTriesReset = 1;

		#endregion

		#region state parameter ids

		protected const string _StateIdLocalStop = "LocalStop";
		protected const string _StateIdForcedLocal = "ForcedLocal";
		protected const string _StateIdForceRun = "ForceRun";
		protected const string _StateIdMemorizationInProgress = "MemoInProgress";
		protected const string _StateIdHighPowerSupply = "HighPowerSupply";
		protected const string _StateIdMotorRunning = "MotorRunning";
		protected const string _StateIdCurrentInjection = "CurrentInjection";
		protected const string _StateIdRunningForward = "RunningForward";
		protected const string _StateIdFault = "InFault";
		protected const string _StateIdFaultDetails = "FaultDetails";
		protected const string _StateIdFaultResetAllowed = "FaultResetAllowed";
		protected const string _StateIdDeviceControlledByAnotherPS3 = "DeviceControledByAnotherPS3";
		protected const string _StateIdDeviceControledByPS3 = "DeviceControledByPS3";
		protected const string _StateIdLocalModeForced = "LocalModeForced";
		protected const string _StateIdReadyForGatingRequest = "ReadyForGatingRequest";
		protected const string _StateIdNotReadyForGatingRequestDisableVoltage = "NotReadyForGatingRequest_DisableVolta";
		protected const string _StateIdNotReadyForGatingRequestDCStop = "NotReadyForGatingRequest_DCStop";
		protected const string _StateIdNotReadyForGatingRequestFastStop = "NotReadyForGatingRequest_FastStop";
		protected const string _StateIdNotReadyForGatingRequestPowerRemoval= "NotReadyForGatingRequest_PowerRemoval";
		protected const string _StateIdVelocity = "Velocity";
		protected const string StateIdOperationEnabled = "OpeationEnabled";

        #endregion

        #region Command Panel Sources

        private const string _CommandPanelSourceParametersModelId = "Environment";
        private const string _CommandPanelSourceParametersConfigurationId = "ATVCommandState";
        private const string _CommandPanelLocalForcedParameterId = "State_LocalForcingActive";
        private const string _CommandPanelLocalForcedValueAttributeId = "command.state";
        private const string _CommandPanelLocalStopParameterId = "State_LocalStopActive";
        private const string CommandPanelOperationEnabledId = "State_RunCommandEnabled";
        private const string _CommandPanelLocalStopValueAttributeId = "command.state";
        private const string _CommandPanelResetAllowedParameterId = "State_ResetAllowed";
        private const string _CommandPanelResetAllowedValueAttributeId = "command.state";

        #endregion

		#endregion


		#region protected constants

		#region command panel sources

		/// <summary>
		/// Relative path of the command panel configuration under the environment model; each
		/// command panel parameter path prefixes it with the states parameters manager id.
		/// </summary>
		protected static readonly string _CommandPanelSourceParametersRelativePath =
			  ElementPath._CreatePathFromNodes(
				ElementPath._CreateNode("MDL", _CommandPanelSourceParametersModelId),
				ElementPath._CreateNode("CFG", _CommandPanelSourceParametersConfigurationId));

		#endregion

		#endregion


		#region private constants

		#region device states

		/// <summary>
		/// The path of the states parameters.
		/// </summary>
		private static readonly string _DefaultStateParameterPath =
			ElementPath._CreatePathFromNodes(
				ElementPath._CreateNode("MDL", _CommandPanelSourceParametersModelId),
				ElementPath._CreateNode("CFG", "States"),
				ElementPath._CreateNode("CFG", "DeviceStates"));

		/// <summary>
		/// The common suffix node of the value attribute of each state parameter.
		/// </summary>
		private static readonly string _DefaultStateParameterValueAttributeNode =
			ElementPath._CreateNode("ATB", _DefaultStateParameterValueAttributeId);

		#endregion

		#endregion


		#endregion

		#region Members

		#region internal (protected) members


		/// <summary>
		/// The Device Brick.
		/// </summary>
		protected readonly DD.SysDev.Architecture.IDeviceBrick ownerDeviceBrick;

		#endregion


		#region private members

		/// <summary>
		/// The parameters model id.
       /// </summary>
		private readonly string stateParametersManagerId;

		/// <summary>
		/// The service tools.
		/// </summary>
		private ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools serviceTools;

		/// <summary>
		/// Indicates whether the current synchronization is the first one.
		/// </summary>
		private bool isFirstSynchronization;

		/// <summary>
		/// The state descriptors.
		/// </summary>
		private readonly Dictionary<string, StateInternalDescriptor> stateDescriptors = new Dictionary<string, StateInternalDescriptor>();

		/// <summary>
		/// The uploaded source values.
		/// </summary>
		private readonly Dictionary<IParameter, object> sourceValues = new Dictionary<IParameter, object>();

		#endregion

		#endregion

		#region Constructors

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="serviceOwner">The service owner.</param>
		/// <param name="stateParametersManagerId">The models.</param>
		protected StatesSynchronizationService(DD.SysDev.Architecture.IDeviceBrick serviceOwner, string stateParametersManagerId)
			: base(_ServiceId, serviceOwner)
		{
			// Initialize the internal member.
			ownerDeviceBrick = serviceOwner;
			// The kernel is stored before any path lookup, because every GetExistingAttribute call
			// below resolves through it.
			this.Kernel = serviceOwner.Kernel;
			this.stateParametersManagerId = stateParametersManagerId;

			// Initialize the state parameter attributes.
			_StateFullPathLocalStop = GetStateAttributeDefaultFullPath(_StateIdLocalStop);
			_StateFullPathForcedLocal = GetStateAttributeDefaultFullPath(_StateIdForcedLocal);
			_StateFullPathForceRun = GetStateAttributeDefaultFullPath(_StateIdForceRun);
			_StateFullPathMemorizationInProgress = GetStateAttributeDefaultFullPath(_StateIdMemorizationInProgress);
			_StateFullPathHighPowerSupply = GetStateAttributeDefaultFullPath(_StateIdHighPowerSupply);
			_StateFullPathMotorRunning = GetStateAttributeDefaultFullPath(_StateIdMotorRunning);
			_StateFullPathCurrentInjection = GetStateAttributeDefaultFullPath(_StateIdCurrentInjection);
			_StateFullPathRunningForward = GetStateAttributeDefaultFullPath(_StateIdRunningForward);
			_StateFullPathFault = GetStateAttributeDefaultFullPath(_StateIdFault);
			_StateFullPathFaultDetails = GetStateAttributeDefaultFullPath(_StateIdFaultDetails);
			_StateFullPathFaultResetAllowed = GetStateAttributeDefaultFullPath(_StateIdFaultResetAllowed);
			_StateFullPathDeviceControlledByAnotherPS3 = GetStateAttributeDefaultFullPath(_StateIdDeviceControlledByAnotherPS3);
			_StateFullPathDeviceControledByPS3 = GetStateAttributeDefaultFullPath(_StateIdDeviceControledByPS3);
			_StateFullPathLocalModeForced = GetStateAttributeDefaultFullPath(_StateIdLocalModeForced);
			_StateFullPathReadyForGatingRequest
			= GetStateAttributeDefaultFullPath(_StateIdReadyForGatingRequest);
			_StateFullPathNotReadyForGatingRequestDisableVoltage
				= GetStateAttributeDefaultFullPath(_StateIdNotReadyForGatingRequestDisableVoltage);
			_StateFullPathNotReadyForGatingRequestDCStop
				= GetStateAttributeDefaultFullPath(_StateIdNotReadyForGatingRequestDCStop);
			_StateFullPathNotReadyForGatingRequestFastStop
				= GetStateAttributeDefaultFullPath(_StateIdNotReadyForGatingRequestFastStop);
			_StateFullPathNotReadyForGatingRequestPowerRemoval
				= GetStateAttributeDefaultFullPath(_StateIdNotReadyForGatingRequestPowerRemoval);
			_StateFullPathVelocity = GetStateAttributeDefaultFullPath(_StateIdVelocity);
			StateFullPathOperationEnabled = GetStateAttributeDefaultFullPath(StateIdOperationEnabled);

			// Initialize the state attributes.
			_StateAttributeLocalStop = ElementPath.GetExistingAttribute(_StateFullPathLocalStop, kernel);
			_StateAttributeForcedLocal = ElementPath.GetExistingAttribute(_StateFullPathForcedLocal, kernel);
			_StateAttributeForceRun = ElementPath.GetExistingAttribute(_StateFullPathForceRun, kernel);
			_StateAttributeMemorizationInProgress = ElementPath.GetExistingAttribute(_StateFullPathMemorizationInProgress, kernel);
			_StateAttributeHighPowerSupply = ElementPath.GetExistingAttribute(_StateFullPathHighPowerSupply, kernel);
			_StateAttributeMotorRunning = ElementPath.GetExistingAttribute(_StateFullPathMotorRunning, kernel);
			_StateAttributeCurrentInjection = ElementPath.GetExistingAttribute(_StateFullPathCurrentInjection, kernel);
			_StateAttributeRunningForward = ElementPath.GetExistingAttribute(_StateFullPathRunningForward, kernel);
			_StateAttributeFault = ElementPath.GetExistingAttribute(_StateFullPathFault, kernel);
			_StateAttributeFaultDetails = ElementPath.GetExistingAttribute(_StateFullPathFaultDetails, kernel);
			_StateAttributeFaultResetAllowed = ElementPath.GetExistingAttribute(_StateFullPathFaultResetAllowed, kernel);
			_StateAttributeDeviceControlledByAnotherPS3 = ElementPath.GetExistingAttribute(_StateFullPathDeviceControlledByAnotherPS3, kernel);
			_StateAttributeDeviceControledByPS3 = ElementPath.GetExistingAttribute(_StateFullPathDeviceControledByPS3, kernel);
			_StateAttributeLocalModeForced = ElementPath.GetExistingAttribute(_StateFullPathLocalModeForced, kernel);
			_StateAttributeReadyForGatingRequest
			= ElementPath.GetExistingAttribute(_StateFullPathReadyForGatingRequest, kernel);
			_StateAttributeNotReadyForGatingRequestDisableVoltage
				= ElementPath.GetExistingAttribute(_StateFullPathNotReadyForGatingRequestDisableVoltage, kernel);
			_StateAttributeNotReadyForGatingRequestDCStop
				= ElementPath.GetExistingAttribute(_StateFullPathNotReadyForGatingRequestDCStop, kernel);
			_StateAttributeNotReadyForGatingRequestFastStop
				= ElementPath.GetExistingAttribute(_StateFullPathNotReadyForGatingRequestFastStop, kernel);
			_StateAttributeNotReadyForGatingRequestPowerRemoval
				= ElementPath.GetExistingAttribute(_StateFullPathNotReadyForGatingRequestPowerRemoval, kernel);
			_StateAttributeVelocity = ElementPath.GetExistingAttribute(_StateFullPathVelocity, kernel);
			StateAttributeOperationEnabled = ElementPath.GetExistingAttribute(StateFullPathOperationEnabled, kernel);

			// Initialize Local Forced variables 
			_CommandPanelLocalForcedParameterFullPath =
				  ElementPath._CreatePathFromNodes(
				  stateParametersManagerId,
				  _CommandPanelSourceParametersRelativePath,
				  ElementPath._CreateNode("PRM", _CommandPanelLocalForcedParameterId));

            // The LocalForced, connection and running attributes all use the same value attribute
            // id.
            _CommandPanelLocalForcedValueAttributeFullPath =
				ElementPath._CreatePathFromNodes(
				_CommandPanelLocalForcedParameterFullPath,
				ElementPath._CreateNode("ATB", _CommandPanelLocalForcedValueAttributeId));

			_CommandPanelLocalForcedAttribute = ElementPath.GetExistingAttribute(_CommandPanelLocalForcedValueAttributeFullPath,
				kernel);

			//Initailize Run Active
			CommadPanelActiveParameterRelativePath =
				ElementPath._CreatePathFromNodes(
				stateParametersManagerId,
				_CommandPanelSourceParametersRelativePath,
				ElementPath._CreateNode("PRM", "State_IsConnected"));

			// Connection and running state parameters come from the same command panel
			// configuration as the local forced state.
			CommandPanelActiveValueAttributeFullPath = 
			   ElementPath._CreatePathFromNodes(
			   CommadPanelActiveParameterRelativePath,
			   ElementPath._CreateNode("ATB", _CommandPanelLocalForcedValueAttributeId));
			StateIsConnected = ElementPath.GetExistingAttribute(CommandPanelActiveValueAttributeFullPath, kernel);

			CommadPanelStateRunningRelativePath =
				ElementPath._CreatePathFromNodes(
				stateParametersManagerId,
				_CommandPanelSourceParametersRelativePath,
				ElementPath._CreateNode("PRM", "State_Running"));

			CommandPanelStateRunningAttributeFullPath =
			   ElementPath._CreatePathFromNodes(
			   CommadPanelStateRunningRelativePath,
			   ElementPath._CreateNode("ATB", _CommandPanelLocalForcedValueAttributeId));

			StateRunning = ElementPath.GetExistingAttribute(CommandPanelStateRunningAttributeFullPath, kernel);

			//Initialize Local Stop variables 

			_CommandPanelLocalStopParameterFullPath =
				  ElementPath._CreatePathFromNodes(
				  stateParametersManagerId,
				  _CommandPanelSourceParametersRelativePath,
				  ElementPath._CreateNode("PRM", _CommandPanelLocalStopParameterId));

			_CommandPanelLocalStopValueAttributeFullPath =
				ElementPath._CreatePathFromNodes(
				_CommandPanelLocalStopParameterFullPath,
				ElementPath._CreateNode("ATB", _CommandPanelLocalStopValueAttributeId));

			_CommandPanelLocalStopAttribute = ElementPath.GetExistingAttribute(_CommandPanelLocalStopValueAttributeFullPath,
				kernel);

			//Initialize operation enabled variables 

			_CommandPanelOperationEnabledParameterFullPath =
				  ElementPath._CreatePathFromNodes(
				  stateParametersManagerId,
				  _CommandPanelSourceParametersRelativePath,
				  ElementPath._CreateNode("PRM", CommandPanelOperationEnabledId));

			_CommandPanelOperationEnabledValueAttributeFullPath =
				ElementPath._CreatePathFromNodes(
				_CommandPanelOperationEnabledParameterFullPath,
				ElementPath._CreateNode("ATB", _CommandPanelLocalStopValueAttributeId));

			CommandPanelOperationAttribute
				= ElementPath.GetExistingAttribute(_CommandPanelOperationEnabledValueAttributeFullPath,
				kernel);

			//Initialize reset allowed variables 
           
			_CommandPanelResetAllowedParameterFullPath =
				  ElementPath._CreatePathFromNodes(
				  stateParametersManagerId,
				  _CommandPanelSourceParametersRelativePath,
				  ElementPath._CreateNode("PRM", _CommandPanelResetAllowedParameterId));

			_CommandPanelResetAllowedValueAttributeFullPath =
				ElementPath._CreatePathFromNodes(
				_CommandPanelResetAllowedParameterFullPath,
				ElementPath._CreateNode("ATB", _CommandPanelResetAllowedValueAttributeId));

			_CommandPanelResetAllowedAttribute = ElementPath.GetExistingAttribute(_CommandPanelResetAllowedValueAttributeFullPath,
				kernel);
		}

		#endregion

		/// <summary>
		/// Base execution of a service (without taking in account the context).
		/// The required communication channel is already open but not necessarily locked when this method is called.
		/// </summary>
		/// <param name="arguments">A list of arguments which depend on the service execution.</param>
		/// <returns>What the service has returned .</returns>
		/// <remarks>
		/// If after the execution the device ian not accessed again (if the service execution is not infinite) 
		/// then the DoExecute must unlock the device and close the communication.
		/// </remarks>
		protected override object[] DoExecute(params object[] arguments)
		{
			// False until an update runs; returned as the single element of the result array, so a
			// caller reads result[0] as the synchronization status.
			bool synchroStatus = false;

			// Start the synchronization if it is requested.
			if ((arguments != null) && (arguments.Length > _DoExecuteIsSynchronizationStartArgumentIndex))
			{
				// The start flag is optional: a missing, null or non-boolean first argument leaves
				// the synchronization running as before.
				if (arguments[_DoExecuteIsSynchronizationStartArgumentIndex] is bool)
				{
					bool isSynchronizationStart = (bool)arguments[_DoExecuteIsSynchronizationStartArgumentIndex];
					if (isSynchronizationStart)
					{
						StartSynchronization();
					}
				}
			}

			// States are read only while communication is up and no end of the synchronized mode
			// has been asked for; otherwise no connection is opened at all.
			if (!HasGlobalCommunicationLoss && !SynchronizedModeEndRequested)
			{
				// Every branch after a successful connect passes through the finally block, so the
				// device is unlocked and the protocol closed even when an update throws.
				bool connected = ServiceTools.Connect();
				if (connected)
				{
					try
					{
						// The active configuration is read before locking, with a read flag of
						// true and a limit of 1000; its result decides which configuration the
						// service tools host for the reads below.
						ConfigurationTools.ConfigurationId activeConfiguration = ConfigurationTools._GetDriveActiveConfiguration(ServiceTools, 
                            ownerDeviceBrick.ParametersManager, true, ConfigurationTools._WaitForValidConfigurationDefaultTime);
						if (activeConfiguration != ConfigurationTools.ConfigurationId.No)
						{
							// Set the configuration on the service tools.
							ServiceTools.SetHostedConfiguration(activeConfiguration);
						
						    // Lock the device.
							bool deviceLocked = ServiceTools.LockDevice(LockStates.Read);
							// When the read lock is refused nothing is updated and synchroStatus
							// stays false.
							if (deviceLocked)
							{
								// Perform the synchronization.
								BeforeUpdate();
								// The status returned to the caller comes only from UpdateStates;
								// the later steps in this block do not change it.
								synchroStatus = UpdateStates();
								AfterUpdate();
							    // Synchronize runs after AfterUpdate so that every computation
							    // manager sees the state attributes already written by
							    // UpdateStates in this pass.
							    Synchronize();
                                // The multi-configuration states and channel activation parameters
                                // are refreshed on every locked pass, after the state managers
                                // have run.
                                UpdateMultiConfigurationStates();
								UpdateChannelActivationParameters();


								// The compatibility check is skipped while the protocols manager
								// reports a timeout, since it would talk to the device again.
								if (!ownerDeviceBrick.ProtocolsManager.IsInTimeout())
								{
                                    // A new monitoring object is built on each locked pass, so the
                                    // inconsistent mode it reports reflects only this pass.
                                    compatibilityMonitoring = new CompatibilityMonitoring((DD.SysDev.Architecture.DeviceBrick)ownerDeviceBrick, serviceTools);
                                    System.Diagnostics.Trace.WriteLine("Valueof compatibilityMonitoring.InconsistentMode : " + compatibilityMonitoring.InconsistentMode);

                                    // The check is launched only while no inconsistent mode is
                                    // known yet; the second test is made after it, so a mode found
                                    // by this launch already leads to the question box in the same
                                    // pass.
                                    if (compatibilityMonitoring.InconsistentMode == "")
                                    {
                                        compatibilityMonitoring.LaunchCompatibilityCheck();
                                    }
                                    
                                    if(compatibilityMonitoring.InconsistentMode != "")
                                    {
                                        compatibilityMonitoring.ShowQuestionBox();
                                    }
								}
				
							}
						}
						else
						{
							// No active configuration could be read, so no states are updated, yet
							// the run is reported as successful rather than as a communication
							// problem.
							synchroStatus = true;
						}
					}
					finally
					{
						// Unlock only when the lock was really taken, since the finally block also
						// runs when configuration reading or locking failed.
						if (ServiceTools.DeviceIsLocked)
						{
							ServiceTools.UnlockDevice();
						}

						// Close the protocol.
						ServiceTools.Disconnect();
					}
				}
			}
			else if (!HasGlobalCommunicationLoss && SynchronizedModeEndRequested)
			{
				// This is not a communication problem.
				synchroStatus = true;
			}

			return new object[] { synchroStatus };
		}

		/// <summary>
		/// Ends the service execution.
		/// </summary>
		public override void EndExecute()
		{
			// End the synchronization process.
			EndSynchronization();

			base.EndExecute();
		}

		protected ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools ServiceTools
		{
			get { return serviceTools; }
			set { serviceTools = value; }
		}

		/// <summary>
		/// Initialize the synchronization.
		/// </summary>
		/// <returns>true if the initialization is done.</returns>
		public bool InitializeSynchronization()
		{
			bool initialized = SetStateDescriptors();

			foreach (IStateComputationManager computationManager in stateComputationManagers)
			{
				computationManager.InitializeComputation();
			}

			return initialized;
		}
		public bool IsFirstSynchronization
		{
			get { return isFirstSynchronization; }
		}

		#region Internal (protected) methods

		#region state computation managers

		/// <summary>
		/// Add a state computation manager.
		/// </summary>
		/// <param name="stateComputationManager">the state computation manager.</param>
		/// <returns>true if the process has been done.</returns>
		protected bool AddStateComputationManager(IStateComputationManager stateComputationManager)
		{
			bool done = false;

			if (stateComputationManager != null)
			{
				// A manager is added only once; adding a null or an already present manager
				// returns false.
				bool alreadySet = stateComputationManagers.Contains(stateComputationManager);
				if (!alreadySet)
				{
					stateComputationManagers.Add(stateComputationManager);
					done = true;
				}
			}

			return done;
		}

		/// <summary>
		/// Remove a state computation manager.
		/// </summary>
		/// <param name="stateComputationManager">the state computation manager.</param>
		/// <returns>true if the process has been done.</returns>
		protected bool RemoveStateComputationManager(IStateComputationManager stateComputationManager)
		{
			bool done = false;

			if (stateComputationManager != null)
			{
				// Removing a null or an unknown manager returns false and leaves the list as it
				// is.
				bool alreadySet = stateComputationManagers.Contains(stateComputationManager);
				if (alreadySet)
				{
					stateComputationManagers.Remove(stateComputationManager);
					done = true;
				}
			}

			return done;
		}

		/// <summary>
		/// Add a state descriptor.
		/// </summary>
		/// <param name="stateDescriptor">the state descriptor.</param>
		/// <returns>true if the process has been done.</returns>
		protected bool AddStateDescriptor(IStateDescriptor stateDescriptor)
		{
			bool done = false;

			if (stateDescriptor != null)
			{
				// A descriptor without an id is refused, because the id is its key in the
				// descriptor table.
				if (!String.IsNullOrEmpty(stateDescriptor.Id))
				{
					StateInternalDescriptor internalDescriptor = new StateInternalDescriptor(stateDescriptor);

					bool alreadySet = stateDescriptors.ContainsKey(stateDescriptor.Id);
					if (!alreadySet)
					{
						stateDescriptors.Add(stateDescriptor.Id, internalDescriptor);
						done = true;
					}
					else
					{
						// Adding a descriptor with an id that is already known replaces the old
						// one and still counts as done; the new wrapper starts with CanCompute
						// false until the next read.
						stateDescriptors[stateDescriptor.Id] = internalDescriptor;
						done = true;
					}
				}
			}

			return done;
		}

		#endregion

		#region event methods

		/// <summary>
		/// Treatment before a complete update is performed.
		/// This method must NOT update the state descriptors or state computation manager.
		/// This treatment has to be completed by overriding class with respect to methods naming convention.
		/// It can be overridden to perform additional treatment commonly to the states descriptors and state computation manager.
		/// /!\ WARNING /!\ THIS METHOD CAN NOT BE USED IN ADDITION TO THE 'ComputeState' METHOD OF A STATE DESCRIPTOR.
		/// </summary>
		protected virtual void BeforeUpdate()
		{
		}

		/// <summary>
		/// Treatment after a complete update has been performed.
		/// This method must NOT update the state descriptors or state computation manager.
		/// This treatment has to be completed by overriding class with respect to methods naming convention.
		/// It can be overridden to perform additional treatment commonly to the states descriptors and state computation manager.
		/// /!\ WARNING /!\ THIS METHOD CAN NOT BE USED IN ADDITION TO THE 'ComputeState' METHOD OF A STATE DESCRIPTOR.
		/// </summary>
		protected virtual void AfterUpdate()
		{
		}

		/// <summary>
		/// Process the actions before the synchronization start.
		/// This method is executed in the thread context of the caller.
		/// </summary>
		/// <remarks>
		/// If the synchronization is enabled then the Synchronize method will be called periodically.
		/// </remarks>
		protected virtual void StartSynchronization()
		{
			// Stays true until the first Synchronize pass has run every computation manager once.
			isFirstSynchronization = true;

			foreach (IStateComputationManager computationManager in stateComputationManagers)
			{
				computationManager.StartComputing();
			}
		}

		/// <summary>
		/// Process the actions after the synchronization end.
		/// This method is executed in the thread context of the caller.
		/// </summary>
		/// <remarks>
		/// If the synchronization was enabled then the Synchronize method would have been called periodically before this treatment.
		/// </remarks>
		protected virtual void EndSynchronization()
		{
			foreach (IStateComputationManager computationManager in stateComputationManagers)
			{
				computationManager.EndComputing();
			}
		}

		/// <summary>
		/// Treatment before a state manager updating.
		/// This method must NOT update the state manager.
		/// This treatment has to be completed by overriding class with respect to methods naming convention.
		/// It has to be overridden to perform treatment between states after UpdateStates step. It should not be called outside this context.
		/// </summary>
		/// <param name="stateManagerId">the state manager id.</param>
		protected virtual void BeforeSynchronize(string stateManagerId)
		{
		}

		/// <summary>
		/// Treatment after a state manager updating.
		/// This method must NOT update the state manager.
		/// This treatment has to be completed by overriding class with respect to methods naming convention.
		/// It has to be overridden to perform treatment between states after UpdateStates step. It should not be called outside this context.
		/// </summary>
		/// <param name="stateManagerId">the state manager id.</param>
		protected virtual void AfterSynchronize(string stateManagerId)
		{
		}

		#endregion

		/// <summary>
		/// Synchronize workstation with the State device int protocol.
		/// </summary>
		protected void Synchronize()
		{
			foreach (IStateComputationManager stateComputationManager in stateComputationManagers)
			{
				// For each manager the order is fixed: this service's hook, the manager's own
				// before, update and after steps, then this service's hook.
				BeforeSynchronize(stateComputationManager.Id);
				stateComputationManager.BeforeUpdate();
				stateComputationManager.UpdateStates();
				stateComputationManager.AfterUpdate();
				AfterSynchronize(stateComputationManager.Id);
			}
			// Cleared only after all managers have run, so each manager sees the first-pass flag
			// during the same pass.
			isFirstSynchronization = false;
		}

		/// <summary>
		/// Update all states.
		/// </summary>
		/// <returns>true if the update has been done.</returns>
		protected virtual bool UpdateStates()
		{
			bool updated = false;

			// If the connected id is not defined, then do not compute the states.
			if (!String.IsNullOrEmpty(ServiceTools.ConnectionId))
			{
				// Initialize the returned value.
				updated = true;

				// Get all source values.
				updated = GetSourceValues();

				// Compute the states.
				if (updated)
				{
					bool computed = ComputeStates();

					// Both the upload and the computation must succeed for the update to count as
					// done.
					updated = updated && computed;
				}
			}
			return updated;
		}

		/// <summary>
		/// Get the source values which will be used for states computation.
		/// </summary>
		/// <returns>true if all treatment has been done.</returns>
		protected bool GetSourceValues()
		{
			bool done = true;

			List<string> sourceParameterIds = new List<string>();
			// Values from the previous pass are dropped so that a parameter missing from this
			// upload can never feed a stale value into a state.
			sourceValues.Clear();

			// Store the parameter ids.
			foreach (StateInternalDescriptor descriptor in stateDescriptors.Values)
			{
				IDictionary<string, IParameter> sourceParameters = descriptor.UserStateDescriptor.SourceParameters;
				// Each descriptor starts a pass as computable; it is turned off below when one of
				// its source parameters has no uploaded value.
				descriptor.CanCompute = true;

				foreach (IParameter parameter in sourceParameters.Values)
				{
					// Source parameters shared by several descriptors are requested once; null
					// entries are skipped and never uploaded.
					if ((parameter != null) && (!sourceParameterIds.Contains(parameter.Id)))
					{
						sourceParameterIds.Add(parameter.Id);
					}
				}
			}

			// Upload the source values.
			IDictionary<string, object> uploadedSourceValues = UploadSourceValues(sourceParameterIds);

			// Get the parameter values.
			if (uploadedSourceValues != null)
			{
				foreach (StateInternalDescriptor descriptor in stateDescriptors.Values)
				{
                    // A communication loss makes the whole read fail, while an end request stops
                    // the loop but keeps the result true, since it is not a transfer problem.
                    if (HasGlobalCommunicationLoss)
                    {
                        done = false;
                        break;
                    }
                    if (SynchronizedModeEndRequested)
                    {
                        break;
                    }

					IDictionary<string, IParameter> sourceParameters = descriptor.UserStateDescriptor.SourceParameters;

					foreach (IParameter parameter in sourceParameters.Values)
					{
						if (HasGlobalCommunicationLoss)
						{
							done = false;
							break;
						}
						if (SynchronizedModeEndRequested)
						{
							break;
						}

						if (parameter != null)
						{
							bool valueUploaded = uploadedSourceValues.ContainsKey(parameter.Id);
							if (valueUploaded)
							{
								// Values are keyed by the parameter object, so a parameter shared
								// between descriptors is stored once.
								bool alreadyGot = sourceValues.ContainsKey(parameter);
								if (!alreadyGot)
								{
									sourceValues.Add(parameter, uploadedSourceValues[parameter.Id]);
								}
							}
							else
							{
								// One missing value is enough to skip this state in ComputeStates;
								// its attribute then keeps its last value.
								descriptor.CanCompute = false;
							}
						}
					}
				}
			}
			else
			{
				// A null upload result means the transfer failed as a whole, so no state can be
				// computed.
				done = false;
			}

			return done;
		}

		/// <summary>
		/// Compute calculated states values.
		/// </summary>
		/// <returns>true if all computations has been done.</returns>
		protected bool ComputeStates()
		{
			bool done = true;

			// Reused for every descriptor and cleared each time, so a key left from one state
			// never leaks into the next.
			Dictionary<string, object> untypedValues = new Dictionary<string, object>();
			foreach (StateInternalDescriptor descriptor in stateDescriptors.Values)
			{
				if (SynchronizedModeEndRequested)
				{
					break;
				}

				if (descriptor.CanCompute)
				{
					IStateDescriptor stateDescriptor = descriptor.UserStateDescriptor;
					untypedValues.Clear();

					// Get untyped parameter values.
					IDictionary<string, IParameter> sourceParameters = stateDescriptor.SourceParameters;
					foreach (KeyValuePair<string, IParameter> couple in sourceParameters)
					{
						// A null source parameter, or one with no stored value, is passed to the
						// computation as a null value under its key.
						object untypedValue = null;
						IParameter parameter = couple.Value;

						if (parameter != null)
						{
							bool alreadyGot = sourceValues.ContainsKey(parameter);
							if (alreadyGot)
							{
								untypedValue = sourceValues[parameter];
							}
						}

						untypedValues.Add(couple.Key, untypedValue);
					}

					// Compute the state object.
					object computedValue = null;
					// A computation that fails on a cast or a missing index is treated as having
					// no result; any other exception reaches DoExecute, where the finally block
					// still releases the device.
					try
					{
						computedValue = stateDescriptor.ComputeState(untypedValues);
					}
					catch (InvalidCastException)
					{
					}
					catch (IndexOutOfRangeException)
					{
					}

					// Assign the computed state to the attribute.
					if (computedValue != null)
					{
						ParametersManager.Valorizations.Attributes.IAttribute attribute = stateDescriptor.StateAttribute;
						if (attribute != null)
						{
							// The overall result is false when any attribute's ChangeFrom reports
							// false.
							bool changed = attribute.ChangeFrom(this, computedValue);
							if (stateDescriptor.Id == "CommandPanelLft")
							{
								_StateAttributeFault.AsBoolean();
							}
							done = done && changed;
						}
					}
				}
			}

			return done;
		}

		/// <summary>
		/// Get a default state attribute full path from its parameter identifier.
		/// </summary>
		/// <param name="parameterId">parameter identifier.</param>
		/// <returns>the attribute full path.</returns>
		protected string GetStateAttributeDefaultFullPath(string parameterId)
		{
			return _GetStateAttributeDefaultFullPath(stateParametersManagerId, parameterId);
		}

		#endregion

		#region internal (protected) static methods

		/// <summary>
		/// Get a default state attribute full path from its parameter identifier.
		/// </summary>
		/// <param name="stateParametersManagerId">The description id.</param>
		/// <param name="parameterId">The parameter identifier.</param>
		/// <returns>the attribute full path.</returns>
		protected static string _GetStateAttributeDefaultFullPath(string stateParametersManagerId, string parameterId)
		{
			string path = null;

			// Null or empty ids give a null path; GetStateAttributeDefaultFullPath then hands that
			// null on to the constructor's attribute lookups.
			if (!String.IsNullOrEmpty(parameterId))
			{
				// Get the default state attribute path.
				string defaultStateAttributePath = _GetStateAttributeDefaultPath(parameterId);

				if (defaultStateAttributePath != null)
				{
					path = ElementPath._ConcatenatePaths(stateParametersManagerId, defaultStateAttributePath);
				}
			}

			return path;
		}

		/// <summary>
		/// Get the default state attribute path from its parameter identifier.
		/// </summary>
		/// <param name="parameterId">the parameter identifier.</param>
		/// <returns>the path.</returns>
		protected static string _GetStateAttributeDefaultPath(string parameterId)
		{
			string path = null;

			if (!String.IsNullOrEmpty(parameterId))
			{
				// Compute the parameter node.
				string parameterNode = ElementPath._CreateNode("PRM", parameterId);

				// Compute the parameter path.
				path = ElementPath._CreatePathFromNodes(
					_DefaultStateParameterPath,
					parameterNode,
					_DefaultStateParameterValueAttributeNode);
			}

			return path;
		}

		/// <summary>
		/// Get the default state attribute from its parameter.
		/// </summary>
		/// <param name="parameter">the parameter.</param>
		/// <returns>the attribute.</returns>
		protected static ParametersManager.Valorizations.Attributes.IAttribute _GetDefaultStateAttribute(IParameter parameter)
		{
			ParametersManager.Valorizations.Attributes.IAttribute attribute = null;

			if (parameter != null)
			{
				// Compute the attribute id.
				attribute = parameter.GetAttribute(_DefaultStateParameterValueAttributeId);
			}

			return attribute;
		}

		#endregion

		#region States manager

		#region State Descriptor Models

		#region Generic

		/// <summary>
		/// Generic state descriptor class (provides all information to compute a state value).
		/// </summary>
        public class StateDescriptorGeneric : IStateDescriptor
		{
			#region constants

			#region functions

			private const string _FunctionNameStateDescriptorGeneric = "StateDescriptorGeneric";
			private const string _FunctionNameSetSourceParameters = "SetSourceParameters";
			private const string _FunctionNameSetSourceParameterIds = "SetSourceParameterIds";
			private const string _FunctionNameSetSourceParameterFullPathes = "SetSourceParameterFullPathes";

			#endregion

			#region parameters

			private const string _ParameterNameId = "id";
			private const string _ParameterNameStateComputation = "stateComputation";

			#endregion

			#region error messages

			private const string _ErrorMsgSourceParameterIdCanNotBeNullOrEmpty =
				"{0}-{1} : source parameter id can not be null or empty.";
			private const string _ErrorMsgSourceParameterCanNotBeNull =
				"{0}-{1} : source parameter can not be null.";

			#endregion

			#endregion

			#region members

			#region private members

			/// <summary>
			/// The state identifier.
			/// </summary>
			private readonly string id;

			/// <summary>
			/// The state attribute to update.
			/// </summary>
            private readonly ParametersManager.Valorizations.Attributes.IAttribute stateAttribute;

			/// <summary>
			/// State parameters manager identifier.
			/// </summary>
			private readonly string stateParametersManagerId;

			/// <summary>
			/// The state computation manager.
			/// </summary>
			private readonly IComputation stateComputation;

			/// <summary>
			/// The kernel.
			/// </summary>
			private readonly IKernel kernel;

			/// <summary>
			/// The states manager tools.
			/// </summary>
			private readonly ParametersManagerTools parametersManagerTools;

			/// <summary>
			/// The source parameters.
			/// </summary>
			private readonly Dictionary<string, IParameter> sourceParameters = new Dictionary<string, IParameter>();

			#endregion
			#endregion

			#region constructors

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorGeneric"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="stateAttribute">state attribute to update.</param>
			/// <param name="stateParametersManagerId">state models identifier.</param>
			/// <param name="stateComputation">the state computation manager.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorGeneric(
				string id,
				ParametersManager.Valorizations.Attributes.IAttribute stateAttribute,
				string stateParametersManagerId,
				IComputation stateComputation,
				IKernel kernel)
			{
				this.id = id;
				this.stateAttribute = stateAttribute;
				this.stateParametersManagerId = stateParametersManagerId;
				this.stateComputation = stateComputation;
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorGeneric"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="stateAttributeFullPath">state attribute full path to update.</param>
			/// <param name="stateComputation">the state computation manager.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorGeneric(string id, string stateAttributeFullPath, IComputation stateComputation, IKernel kernel)
			{
				this.id = id;
				this.stateComputation = stateComputation;
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);

				// An empty path gives a null state attribute, and ComputeStates then never writes
				// a result for this descriptor.
				if (!string.IsNullOrEmpty(stateAttributeFullPath))
				{
					stateAttribute = ParametersManagerTools.GetExistingAttribute(stateAttributeFullPath);
				}
				else
				{
					stateAttribute = null;
				}
			}

			#endregion

			#region properties

			#region identification

			/// <summary>
			/// Gets the descriptor identifier.
			/// </summary>
			/// <value>The identifier.</value>
			public string Id
			{
				get { return id; }
			}

			#endregion

			#region tooling

			/// <summary>
			/// Gets the kernel.
			/// </summary>
			/// <value>The kernel.</value>
			protected IKernel Kernel
			{
				get { return kernel; }
			}

			/// <summary>
			/// Gets the states manager tools.
			/// </summary>
			/// <value>The states manager tools.</value>
			protected ParametersManagerTools ParametersManagerTools
			{
				get { return parametersManagerTools; }
			}

			#endregion

			#region source parameters

			/// <summary>
			/// Gets the source parameters.
			/// </summary>
			/// <value>The source parameters.</value>
			public IDictionary<string, IParameter> SourceParameters
			{
				get { return sourceParameters; }
			}

			#endregion

			#region state attribute

			/// <summary>
			/// Gets the state attribute.
			/// </summary>
			/// <value>The state attribute.</value>
			public ParametersManager.Valorizations.Attributes.IAttribute StateAttribute
			{
				get { return stateAttribute; }
			}

			#endregion

			#endregion

			#region public methods

			#region source parameters

			/// <summary>
			/// Sets the source parameters.
			/// </summary>
			/// <param name="sourceParameters">the source parameters couples.</param>
			public void SetSourceParameters(params KeyValuePair<string, IParameter>[] sourceParameters)
			{
				// Replaces all source parameters; a duplicate key makes Dictionary.Add throw.
				this.sourceParameters.Clear();
				foreach (KeyValuePair<string, IParameter> couple in sourceParameters)
				{
					this.sourceParameters.Add(couple.Key, couple.Value);
				}
			}

			/// <summary>
			/// Sets the source parameter full pathes.
			/// </summary>
			/// <param name="sourceParameterFullPathes">the source parameters couples.</param>
			public void SetSourceParameterFullPathes(params KeyValuePair<string, string>[] sourceParameterFullPathes)
			{
				SetSourceParameterFullPathes((IEnumerable<KeyValuePair<string, string>>)sourceParameterFullPathes);
			}

			/// <summary>
			/// Sets the source parameter full pathes.
			/// </summary>
			/// <param name="sourceParameterFullPathes">the source parameters couples.</param>
			public void SetSourceParameterFullPathes(IEnumerable<KeyValuePair<string, string>> sourceParameterFullPathes)
			{
				// Any earlier source parameters are dropped first; a key given twice makes
				// Dictionary.Add throw.
				sourceParameters.Clear();
				foreach (KeyValuePair<string, string> couple in sourceParameterFullPathes)
				{
					string sourceParameterFullPath = couple.Value;
					IParameter parameter = null;

					// An empty path still adds its key with a null parameter, so the computation
					// always receives every declared key, possibly with a null value.
					if (!String.IsNullOrEmpty(sourceParameterFullPath))
					{
						parameter = ParametersManagerTools.GetParameter(sourceParameterFullPath);
					}

					sourceParameters.Add(couple.Key, parameter);
				}
			}

			/// <summary>
			/// Sets the source parameter ids.
			/// </summary>
			/// <param name="sourceParameterIds">the source parameters couples.</param>
			public void SetSourceParameterIds(params KeyValuePair<string, string>[] sourceParameterIds)
			{
				SetSourceParameterIds((IEnumerable<KeyValuePair<string, string>>)sourceParameterIds);
			}

			/// <summary>
			/// Sets the source parameter ids.
			/// </summary>
			/// <param name="sourceParameterIds">the source parameters couples.</param>
			public void SetSourceParameterIds(IEnumerable<KeyValuePair<string, string>> sourceParameterIds)
			{
				sourceParameters.Clear();
				foreach (KeyValuePair<string, string> couple in sourceParameterIds)
				{
					string sourceParameterId = couple.Value;
					IParameter parameter = null;

					if (!String.IsNullOrEmpty(sourceParameterId))
					{
						// Ids are resolved to the state parameters of the states parameters
						// manager id given to the first constructor; the second constructor never
						// sets that id.
						string parameterFullPath
							= ElementPath._CreatePathFromNodes(
							stateParametersManagerId,
							_DefaultStateParameterPath,
							ElementPath._CreateNode("PRM", sourceParameterId));
						if (!string.IsNullOrEmpty(parameterFullPath))
						{
							parameter = ParametersManagerTools.GetParameter(parameterFullPath);
						}
					}

					sourceParameters.Add(couple.Key, parameter);
				}
			}

			/// <summary>
			/// Compute the state untyped value from the sources values.
			/// A cast in a typed value can be done in this method or after in order to assign the attribute.
			/// </summary>
			/// <param name="untypedValues">The untyped values.</param>
			/// <returns>the state untyped value.</returns>
			public virtual object ComputeState(IDictionary<string, object> untypedValues)
			{
				object computedValue = null;
				// Without a computation the state always yields null, so its attribute is never
				// written.
				if (stateComputation != null)
				{
					computedValue = stateComputation.ComputeState(untypedValues);
				}

				return computedValue;
			}

			#endregion

			#endregion

			#region models

			#region state computation

			#region interface

			/// <summary>
			/// Interface definition of state value computation.
			/// </summary>
			public interface IComputation
			{
				/// <summary>
				/// Compute the state untyped value from the sources values.
				/// A cast in a typed value can be done in this method or after in order to assign the attribute.
				/// </summary>
				/// <param name="untypedValues">The untyped values.</param>
				/// <returns>the state untyped value.</returns>
				object ComputeState(IDictionary<string, object> untypedValues);
			}

			#endregion

			#endregion

			#endregion
		}

		#endregion

		#region State Descriptor Set

		/// <summary>
		/// State descriptor model to use when the value to assign is directly the source value.
		/// </summary>
		protected class StateDescriptorSet : IStateDescriptor
		{
			#region constants

			#region functions

			private const string _FunctionNameStateDescriptorSet = "StateDescriptorSet";

			#endregion

			#region parameters

			private const string _ParameterNameId = "id";

			#endregion

			#region computation

			/// <summary>
			/// The key of the source parameter value.
			/// </summary>
			private const string _ComputeStateValueId = "1";

			#endregion

			#endregion

			#region members

			#region private members

			/// <summary>
			/// The state identifier.
			/// </summary>
			private readonly string id;

			/// <summary>
			/// The source parameter.
			/// </summary>
			private readonly IParameter parameterToUpload;

			/// <summary>
			/// The state attribute to update.
			/// </summary>
			private readonly ParametersManager.Valorizations.Attributes.IAttribute stateAttribute;

			/// <summary>
			/// The kernel.
			/// </summary>
			private readonly IKernel kernel;

			/// <summary>
			/// The state parameters manager tools.
			/// </summary>
            private readonly ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager.ParametersManagerTools parametersManagerTools;

			/// <summary>
			/// The source parameters.
			/// </summary>
			private readonly  Dictionary<string,IParameter> sourceParameters = new Dictionary<string, IParameter>();

			#endregion

			#endregion

			#region constructors

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorSet"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameter">source parameter.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorSet(string id, IParameter sourceParameter, IKernel kernel)
			{
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);
			
				this.id = id;
				parameterToUpload = sourceParameter;
				// With no destination given, the state is written to the source parameter's own
				// default value attribute.
				stateAttribute = ParametersManagerTools._GetParameterDefaultValueAttribute(parameterToUpload);
				sourceParameters.Add(_ComputeStateValueId,parameterToUpload);
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorSet"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameter">source parameter.</param>
			/// <param name="destinationAttribute">state attribute to update.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorSet(string id, IParameter sourceParameter, ParametersManager.Valorizations.Attributes.IAttribute destinationAttribute, IKernel kernel)
			{
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);

				this.id = id;
				parameterToUpload = sourceParameter;
				stateAttribute = destinationAttribute;
				sourceParameters.Add(_ComputeStateValueId, parameterToUpload);
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorSet"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameter">source parameter.</param>
			/// <param name="destinationParameter">state parameter to update.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorSet(string id, IParameter sourceParameter, IParameter destinationParameter, IKernel kernel)
			{
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);

				this.id = id;
				parameterToUpload = sourceParameter;
				stateAttribute = ParametersManagerTools._GetParameterDefaultValueAttribute(destinationParameter);
				sourceParameters.Add(_ComputeStateValueId, parameterToUpload);
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorSet"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameterFullPath">source parameter full path.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorSet(string id, string sourceParameterFullPath, IKernel kernel)
			{
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);

				this.id = id;
				parameterToUpload = ParametersManagerTools.GetExistingParameter(sourceParameterFullPath);
				stateAttribute = ParametersManagerTools._GetParameterDefaultValueAttribute(parameterToUpload);
				sourceParameters.Add(_ComputeStateValueId, parameterToUpload);
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorSet"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameterFullPath">source parameter full path.</param>
			/// <param name="destinationAttributeFullPath">state attribute full path to update.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorSet(
				string id,
				string sourceParameterFullPath,
				string destinationAttributeFullPath,
				IKernel kernel)
			{
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);

				this.id = id;
				parameterToUpload = ParametersManagerTools.GetExistingParameter(sourceParameterFullPath);
				stateAttribute = ParametersManagerTools.GetExistingAttribute(destinationAttributeFullPath);
				sourceParameters.Add(_ComputeStateValueId, parameterToUpload);
			}

			#endregion

			#region properties

			#region identification

			/// <summary>
			/// Gets the descriptor identifier.
			/// </summary>
			/// <value>The identifier.</value>
			public string Id
			{
				get { return id; }
			}

			#endregion

			#region tooling

			/// <summary>
			/// Gets the kernel.
			/// </summary>
			/// <value>The kernel.</value>
			protected IKernel Kernel
			{
				get { return kernel; }
			}

			/// <summary>
			/// Gets the states manager tools.
			/// </summary>
			/// <value>The states manager tools.</value>
			protected ParametersManagerTools ParametersManagerTools
			{
				get { return parametersManagerTools; }
			}

			#endregion

			#region source parameters

			/// <summary>
			/// Gets the source parameters.
			/// </summary>
			/// <value>The source parameters.</value>
			public IDictionary<string, IParameter> SourceParameters
			{
				get { return sourceParameters; }
			}

			#endregion

			#region compute state

			/// <summary>
			/// Compute the state untyped value from the sources values.
			/// A cast in a typed value can be done in this method or after in order to assign the attribute.
			/// </summary>
			/// <param name="untypedValues">The untyped values.</param>
			/// <returns>the state untyped value.</returns>
			public object ComputeState(IDictionary<string, object> untypedValues)
			{
				object computedValue = null;
				if (untypedValues != null)
				{
					try
					{
						// The dictionary indexer throws KeyNotFoundException, not
						// IndexOutOfRangeException, when the key is missing, so that case is not
						// caught here.
						computedValue = untypedValues[_ComputeStateValueId];
					}
					catch (IndexOutOfRangeException)
					{
						// No processing.
					}
				}

				return computedValue;
			}

			#endregion

			#region state attribute

			/// <summary>
			/// Gets the state attribute.
			/// </summary>
			/// <value>The state attribute.</value>
			public ParametersManager.Valorizations.Attributes.IAttribute StateAttribute
			{
				get { return stateAttribute; }
			}

			#endregion

			#endregion
		}

		#endregion

		#region State Descriptor Default And

		/// <summary>
		/// State descriptor model with source and destination types, all checks are made against default attributes of parameters.
		/// </summary>
        protected abstract class StateDescriptorDefaultAnd<ValueType> : IStateDescriptor
		{
			#region constants

			#region functions

			private const string _FunctionNameStateDescriptorDefaultAnd = "StateDescriptorDefaultAnd";

			#endregion

			#region parameters

			private const string _ParameterNameId = "id";

			#endregion

			#region computation

			/// <summary>
			/// The key of the source parameter value.
			/// </summary>
			private const string _ComputeStateValueId = "1";

			#endregion

			#endregion

			#region members

			#region private members

			/// <summary>
			/// The state identifier.
			/// </summary>
			private readonly string id;

			/// <summary>
			/// The state attribute to update.
			/// </summary>
			private readonly ParametersManager.Valorizations.Attributes.IAttribute stateAttribute;

			/// <summary>
			/// The and mask value.
			/// </summary>
			private readonly ValueType maskValue;

			/// <summary>
			/// The validation value.
			/// </summary>
			private readonly ValueType validationValue;

			/// <summary>
			/// The state is validated or not.
			/// </summary>
			private readonly bool validationMatchingState;

			/// <summary>
			/// The kernel.
			/// </summary>
			private readonly IKernel kernel;

			/// <summary>
			/// The state parameters manager tools.
			/// </summary>
            private readonly ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager.ParametersManagerTools parametersManagerTools;

			/// <summary>
			/// The source parameters.
			/// </summary>
			private readonly Dictionary<string, IParameter> sourceParameters = new Dictionary<string, IParameter>();

			#endregion

			#endregion

			#region constructors

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorDefaultAnd{ValueType}"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameter">source parameter.</param>
			/// <param name="stateAttribute">state attribute to update.</param>
			/// <param name="maskValue">And mask value .</param>
			/// <param name="validationValue">Validation value after and operation.</param>
			/// <param name="validationMatchingState">Validation state if the value match.</param>
			/// <param name="kernel">the kernel.</param>
			protected StateDescriptorDefaultAnd(
				string id,
				IParameter sourceParameter,
				ParametersManager.Valorizations.Attributes.IAttribute stateAttribute,
				ValueType maskValue,
				ValueType validationValue,
				bool validationMatchingState,
				IKernel kernel)
			{
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);

				this.id = id;
				sourceParameters.Add(_ComputeStateValueId, sourceParameter);
				this.stateAttribute = stateAttribute;
				this.maskValue = maskValue;
				this.validationValue = validationValue;
				this.validationMatchingState = validationMatchingState;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorDefaultAnd{ValueType}"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameterFullPath">source parameter full path.</param>
			/// <param name="stateAttributeFullPath">state attribute full path to update.</param>
			/// <param name="maskValue">And mask value.</param>
			/// <param name="validationValue">Validation value after and operation.</param>
			/// <param name="validationMatchingState">Validation state if the value match.</param>
			/// <param name="kernel">the kernel.</param>
			protected StateDescriptorDefaultAnd(
				string id,
				string sourceParameterFullPath,
				string stateAttributeFullPath,
				ValueType maskValue,
				ValueType validationValue,
				bool validationMatchingState,
				IKernel kernel)
			{
				this.kernel = kernel;
				parametersManagerTools = new ParametersManagerTools(kernel);

				this.id = id;
				this.maskValue = maskValue;
				this.validationValue = validationValue;
				this.validationMatchingState = validationMatchingState;

				// An empty source path keeps the key with a null parameter, which GetSourceValues
				// skips; the state is then computed from the default value.
				IParameter sourceParameter = null;
				if (!string.IsNullOrEmpty(sourceParameterFullPath))
				{
					sourceParameter = ParametersManagerTools.GetExistingParameter(sourceParameterFullPath);
				}
				sourceParameters.Add(_ComputeStateValueId, sourceParameter);

				if (!string.IsNullOrEmpty(stateAttributeFullPath))
				{
					stateAttribute = ParametersManagerTools.GetExistingAttribute(stateAttributeFullPath);
				}
				else
				{
					stateAttribute = null;
				}
			}

			#endregion

			#region properties

			#region identification

			/// <summary>
			/// Gets the descriptor identifier.
			/// </summary>
			/// <value>The identifier.</value>
			public string Id
			{
				get { return id; }
			}

			#endregion

			#region tooling

			/// <summary>
			/// Gets the kernel.
			/// </summary>
			/// <value>The kernel.</value>
			protected IKernel Kernel
			{
				get { return kernel; }
			}

			/// <summary>
			/// Gets the states manager tools.
			/// </summary>
			/// <value>The states manager tools.</value>
			protected ParametersManagerTools ParametersManagerTools
			{
				get { return parametersManagerTools; }
			}

			#endregion

			#region source parameters

			/// <summary>
			/// Gets the source parameters.
			/// </summary>
			/// <value>The source parameters.</value>
			public IDictionary<string, IParameter> SourceParameters
			{
				get { return sourceParameters; }
			}

			#endregion

			#region compute state

			/// <summary>
			/// Compute the state untyped value from the sources values.
			/// A cast in a typed value can be done in this method or after in order to assign the attribute.
			/// </summary>
			/// <param name="untypedValues">The untyped values.</param>
			/// <returns>the state untyped value.</returns>
			public object ComputeState(IDictionary<string, object> untypedValues)
			{
				// Null input gives the non-matching state, the opposite of
				// validationMatchingState.
				bool computedValue = !validationMatchingState;
				if (untypedValues != null)
				{
					ValueType sourceValue = default(ValueType);
					object valueOfSourceValue = null;
					try
					{
						valueOfSourceValue = untypedValues[_ComputeStateValueId];
						// A null value or a failed cast leaves sourceValue at its default, so a
						// missing value or one of the wrong type is tested as zero against the mask.
						if (valueOfSourceValue != null)
						{
							sourceValue = (ValueType)valueOfSourceValue;
						}
					}
					catch (InvalidCastException)
					{
						// No processing.
					}
					catch (IndexOutOfRangeException)
					{
						// No processing.
					}

					// Example with a UInt16 source: source 0x0006, mask 0x0004 and validation
					// 0x0004 match, so the state becomes validationMatchingState.
					computedValue = ComputeAnd(sourceValue, maskValue, validationValue);
					if (computedValue)
					{
						computedValue = validationMatchingState;
					}
					else
					{
						computedValue = !validationMatchingState;
					}

				}

				return computedValue;
			}

			/// <summary>
			/// Determines whether the specified untyped values match the expected state.
			/// </summary>
			/// <param name="sourceValue">The source value.</param>
			/// <param name="maskValue">The mask value.</param>
			/// <param name="validationValue">The validation value.</param>
			/// <returns>true if the untyped values match the expected state.</returns>
			protected abstract bool ComputeAnd(ValueType sourceValue, ValueType maskValue, ValueType validationValue);

			#endregion


			#region state attribute

			/// <summary>
			/// Gets the state attribute.
			/// </summary>
			/// <value>The state attribute.</value>
			public ParametersManager.Valorizations.Attributes.IAttribute StateAttribute
			{
				get { return stateAttribute; }
			}

			#endregion

			#endregion
		}

		#endregion

		#region default And statements extention

		#region UInt16

		/// <summary>
		/// State descriptor model which applies an 'and' operation on the parameter value.
		/// If the value of the attribute match the state then the state will be checked.
		/// </summary>
		protected class StateDescriptorUIn16And : StateDescriptorDefaultAnd<UInt16>
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorUIn16And"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameter">source parameter.</param>
			/// <param name="stateAttribute">state attribute to update.</param>
			/// <param name="maskValue">And mask value.</param>
			/// <param name="validationValue">Validation value after and operation.</param>
			/// <param name="validationMatchingState">Validation state if the value match.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorUIn16And(
				string id,
				IParameter sourceParameter,
				ParametersManager.Valorizations.Attributes.IAttribute stateAttribute,
				ushort maskValue,
				ushort validationValue,
				bool validationMatchingState,
				IKernel kernel)
				: base(id, sourceParameter, stateAttribute, maskValue, validationValue, validationMatchingState, kernel)
			{
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="StateDescriptorUIn16And"/> class.
			/// </summary>
			/// <param name="id">state identifier.</param>
			/// <param name="sourceParameterFullPath">source parameter full path.</param>
			/// <param name="stateAttributeFullPath">state attribute full path to update.</param>
			/// <param name="maskValue">And mask value.</param>
			/// <param name="validationValue">Validation value after and operation.</param>
			/// <param name="validationMatchingState">Validation state if the value match.</param>
			/// <param name="kernel">the kernel.</param>
			public StateDescriptorUIn16And(
				string id,
				string sourceParameterFullPath,
				string stateAttributeFullPath,
				ushort maskValue,
				ushort validationValue,
				bool validationMatchingState,
				IKernel kernel)
				: base(
					id,
					sourceParameterFullPath,
					stateAttributeFullPath,
					maskValue,
					validationValue,
					validationMatchingState,
					kernel)
			{
			}

			/// <summary>
			/// Applies the mask on the source value and compares the result with the validation value.
			/// </summary>
			/// <param name="sourceValue">The source value.</param>
			/// <param name="maskValue">The mask value.</param>
			/// <param name="validationValue">The validation value.</param>
			/// <returns>true if the masked value equals the validation value.</returns>
			protected override bool ComputeAnd(ushort sourceValue, ushort maskValue, ushort validationValue)
			{
				bool computedValue = false;
				// The masked value must equal the validation value exactly: with mask 0x000C and
				// validation 0x0004, source 0x0005 matches but 0x000D does not.
				ushort andValue = (ushort)(sourceValue & maskValue);
				if (andValue == validationValue)
				{
					computedValue = true;
				}

				return computedValue;
			}
		}

        #endregion

        #endregion

        #endregion

		#region State Internal Descriptor

		/// <summary>
		/// Internal wrapper of a state descriptor which holds its computation status.
		/// </summary>
		private class StateInternalDescriptor
		{
			/// <summary>
			/// The user state descriptor.
			/// </summary>
			private readonly IStateDescriptor userStateDescriptor;

			/// <summary>
			/// Indicates whether the state can be computed.
			/// </summary>
			private bool canCompute;

			/// <summary>
			/// Initializes a new instance of the <see cref="StateInternalDescriptor"/> class.
			/// </summary>
			/// <param name="userStateDescriptor">the user state descriptor.</param>
			public StateInternalDescriptor(IStateDescriptor userStateDescriptor)
			{
				// CanCompute starts false, so a newly added descriptor is computed only after
				// GetSourceValues has run for it.
				this.userStateDescriptor = userStateDescriptor;
			}

			/// <summary>
			/// Gets the user state descriptor.
			/// </summary>
			/// <value>The user state descriptor.</value>
			public IStateDescriptor UserStateDescriptor
			{
				get { return userStateDescriptor; }
			}

			/// <summary>
			/// Gets or sets whether the state can be computed.
			/// </summary>
			/// <value>true if the state can be computed.</value>
			public bool CanCompute
			{
				get { return canCompute; }
				set { canCompute = value; }
			}
		}

		#endregion

		#region State Descriptor Interface

		/// <summary>
		/// Interface definition of a state descriptor (provides all information to compute a state value).
		/// </summary>
		protected interface IStateDescriptor
		{
			/// <summary>
			/// Gets the descriptor identifier.
			/// </summary>
			string Id
			{
				get;
			}

			/// <summary>
			/// Compute the state untyped value from the sources values.
			/// </summary>
			/// <param name="untypedValues">The untyped values.</param>
			/// <returns>the state untyped value.</returns>
			object ComputeState(IDictionary<string, object> untypedValues);

			/// <summary>
			/// Gets the source parameters.
			/// </summary>
			IDictionary<string, IParameter> SourceParameters
			{
				get;
			}

			/// <summary>
			/// Gets the state attribute.
			/// </summary>
			ParametersManager.Valorizations.Attributes.IAttribute StateAttribute
			{
				get;
			}
		}

		#endregion

		#endregion

        #region attributes

        #region device state full paths

        /// <summary>
        /// The full paths of the device state attributes.
        /// </summary>
        protected readonly string _StateFullPathLocalStop;
        protected readonly string _StateFullPathForcedLocal;
        protected readonly string _StateFullPathForceRun;
        protected readonly string _StateFullPathMemorizationInProgress;
        protected readonly string _StateFullPathHighPowerSupply;
        protected readonly string _StateFullPathMotorRunning;
        protected readonly string _StateFullPathCurrentInjection;
        protected readonly string _StateFullPathRunningForward;
        protected readonly string _StateFullPathFault;
        protected readonly string _StateFullPathFaultDetails;
        protected readonly string _StateFullPathFaultResetAllowed;
        protected readonly string _StateFullPathDeviceControlledByAnotherPS3;
        protected readonly string _StateFullPathDeviceControledByPS3;
        protected readonly string _StateFullPathLocalModeForced;
        protected readonly string _StateFullPathReadyForGatingRequest;
        protected readonly string _StateFullPathNotReadyForGatingRequestDisableVoltage;
        protected readonly string _StateFullPathNotReadyForGatingRequestDCStop;
        protected readonly string _StateFullPathNotReadyForGatingRequestFastStop;
        protected readonly string _StateFullPathNotReadyForGatingRequestPowerRemoval;
        protected readonly string _StateFullPathVelocity;
        protected readonly string StateFullPathOperationEnabled;

        #endregion

        #region device states
        /// <summary>
        /// The LocalStop attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeLocalStop;

        /// <summary>
        /// The ForcedLocal attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeForcedLocal;

        /// <summary>
        /// The ForceRun attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeForceRun;

        /// <summary>
        /// The memoriztation in progress attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeMemorizationInProgress;

        /// <summary>
        /// The high power supply attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeHighPowerSupply;

        /// <summary>
        /// The motor running attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeMotorRunning;

        /// <summary>
        /// The attribute of current injection detection.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeCurrentInjection;

        /// <summary>
        /// The running forward attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeRunningForward;

        /// <summary>
        /// The fault attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeFault;

        /// <summary>
        /// The fault details attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeFaultDetails;

        /// <summary>
        /// The fault reset allowed attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeFaultResetAllowed;

        /// <summary>
        /// The device controlled by another ps3 attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeDeviceControlledByAnotherPS3;

        /// <summary>
        /// The device controlled by ps3 attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeDeviceControledByPS3;

        /// <summary>
        /// The device local mode forced attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeLocalModeForced;

        /// <summary>
        /// The ready for gating request attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeReadyForGatingRequest;

        /// <summary>
        /// The not ready for gating request DisableVoltage attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeNotReadyForGatingRequestDisableVoltage;

        /// <summary>
        /// The not ready for gating request DCStop attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeNotReadyForGatingRequestDCStop;

        /// <summary>
        /// The not ready for gating request FastStop attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeNotReadyForGatingRequestFastStop;

        /// <summary>
        /// The not ready for gating request PowerRemoval attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeNotReadyForGatingRequestPowerRemoval;

        /// <summary>
        /// The velocity attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _StateAttributeVelocity;

        /// <summary>
        /// The operation enable attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute StateAttributeOperationEnabled;
        #endregion

        #region Command Panel String

        #region State Active Variables

        /// <summary>
        /// The command LocalForced string.
        /// </summary>
        protected readonly string _CommandPanelLocalForcedParameterFullPath;
        protected readonly string _CommandPanelLocalForcedValueAttributeFullPath;

        /// <summary>
        /// The command LocalForced attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _CommandPanelLocalForcedAttribute;

        #endregion

        #region State Run Active Variables

        /// <summary>
        /// The command panel connection and running state strings.
        /// </summary>
        protected readonly string CommadPanelActiveParameterRelativePath;
        protected readonly string CommandPanelActiveValueAttributeFullPath;
        protected readonly string CommadPanelStateRunningRelativePath;
        protected readonly string CommandPanelStateRunningAttributeFullPath;

        /// <summary>
        /// The activation state.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute StateIsConnected;
        /// <summary>
        /// The running state.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute StateRunning;

        #endregion

        #region Local Stop Variables

        /// <summary>
        /// The command LocalStop string.
        /// </summary>
        protected readonly string _CommandPanelLocalStopParameterFullPath;
        protected readonly string _CommandPanelLocalStopValueAttributeFullPath;

        /// <summary>
        /// The command LocalStop attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _CommandPanelLocalStopAttribute;

        #endregion

        #region Operational Respons

        /// <summary>
        /// The command OperationEnabled string.
        /// </summary>
        protected readonly string _CommandPanelOperationEnabledParameterFullPath;
        protected readonly string _CommandPanelOperationEnabledValueAttributeFullPath;

        /// <summary>
        /// The command operation enabled attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute CommandPanelOperationAttribute;

        #endregion

        #region Reset Allowed Response

        /// <summary>
        /// The command ResetAllowed string.
        /// </summary>
        protected readonly string _CommandPanelResetAllowedParameterFullPath;
        protected readonly string _CommandPanelResetAllowedValueAttributeFullPath;

        /// <summary>
        /// The command reset allowed attribute.
        /// </summary>
        protected readonly ParametersManager.Valorizations.Attributes.IAttribute _CommandPanelResetAllowedAttribute;

        #endregion

        #endregion

        #endregion

		#region Compatibility Monitoring

		/// <summary>
		/// Replaced on every locked pass that is not in timeout.
		/// </summary>
		private CompatibilityMonitoring compatibilityMonitoring;

		#endregion

        #region Protected Abstact methods

        #region abstract state descriptors methods

        /// <summary>
        /// Set the state descriptors.
        /// This class uses the state models.
        /// The models are Device.
        /// </summary>
        /// <returns>true if the state descriptor has been computed.</returns>
        protected abstract bool SetStateDescriptors();

        #endregion

        /// <summary>
        /// Upload all parameters in a atomic way.
        /// This method avoids unnecessary transfert between the device and the client (that's why the parameter ids are globally uploaded).
        /// </summary>
        /// <param name="parameterIds">parameter ids.</param>
        /// <returns>The uploaded values indexed by the parameter id.</returns>
        protected abstract IDictionary<string, object> UploadSourceValues(IList<string> parameterIds);
        protected abstract void UpdateMultiConfigurationStates();
        protected abstract void UpdateMonitoringIOStates();
        protected abstract void UpdateChannelActivationParameters();

        #endregion

		#region state values members

		/// <summary>
		/// State computation managers.
		/// </summary>
		protected readonly List<IStateComputationManager> stateComputationManagers = new List<IStateComputationManager>();

		#endregion

		#region Services members

		/// <summary>
		/// Count of restarts of Fault States Synchronization Service.
		/// </summary>
		private int faultsSynchronizationServiceCallTries = _FaultsSynchronizationServiceCallTriesReset;

        #endregion

    }
}
