/*
 * Turns every parameter of a fault configuration into a state descriptor registered with the
 * StateComputationManager base. InitializeComputation runs the subclass's InitializeFaults before
 * the base initialization, and the current-faults subclass calls the path overload of CreateFaults
 * from there. The path overload resolves the configuration through the kernel, the configuration
 * overload walks its parameters, and CreateFault asks the subclass's CreateAndFillFaultDescriptor
 * for each descriptor before adding it. Failures are reported as hard errors through the kernel's
 * services manager when a kernel is present, and reach callers only as false.
 */
using System.Collections.Generic;
using System.Globalization;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization
{
    public abstract class FaultsSynchronizationService : StateComputationManager
    {
        #region private constants

        private const string _FunctionNameFaultsSynchronizationService = "FaultsSynchronizationService";
        private const string _FunctionNameCreateFaults = "CreateFaults";
        private const string _FunctionNameCreateFault = "CreateFault";
        private const string _ParameterNameKernel = "kernel";
        private const string _ParameterNameParameterEqualityComparer = "parameterEqualityComparer";
        private const string _ParameterNameFaultsConfigurationFullPath = "faultsConfigurationFullPath";
        private const string _ParameterNameFaultsConfiguration = "faultsConfiguration";
        private const string _ParameterNameFaultDescriptionParameter = "faultDescriptionParameter";
        private const string _ErrorMsgCanNotRetrieveConfigurationWithPath = "{0}-{1} : can not retrieve the configuration with path \"{2}\".";
        private const string _ErrorMsgParameterCanNotBeNull = "{0}-{1} : parameter \"{2}\" can not be null.";
        private const string _ErrorMsgParameterCanNotBeNullOrEmpty = "{0}-{1} : parameter \"{2}\" can not be null or empty.";
        private const string _ErrorMsgCanNotRegisterFaultComputation = "{0}-{1} : can not register fault computation \"{2}\".";

        #endregion

        #region protected attributes

        protected readonly IKernel kernel;

        #endregion

        #region protected methods

        protected abstract void InitializeFaults();

        /// <summary>
        /// Returns null when the parameter cannot be turned into a descriptor; CreateFault then
        /// skips it without a further message.
        /// </summary>
        protected abstract IStateDescriptor CreateAndFillFaultDescriptor(IParameter faultDescriptionParameter);

        #endregion

        #region protected constructors

        /// <summary>
        /// The kernel may be null: every notification is guarded by a null check, so errors are
        /// then dropped without notice.
        /// </summary>
        protected FaultsSynchronizationService(IKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Passes the comparer to the base; the other constructor uses the base's parameterless
        /// constructor.
        /// </summary>
        protected FaultsSynchronizationService(IKernel kernel, IEqualityComparer<IParameter> parameterEqualityComparer) : base(parameterEqualityComparer)
        {
            this.kernel = kernel;
        }

        #endregion

        #region protected properties

        protected IKernel Kernel
        {
            get { return kernel; }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Returns true only when a descriptor was built and AddStateDescriptor accepted it. A null
        /// parameter and a rejected descriptor each raise a hard error; a null descriptor from the
        /// subclass returns false without a message here.
        /// </summary>
        private bool CreateFault(IParameter faultDescriptionParameter)
        {
            var result = false;

            if (faultDescriptionParameter != null)
            {
                var faultDescriptor = CreateAndFillFaultDescriptor(faultDescriptionParameter);
                if (faultDescriptor != null)
                {
                    var descriptorAdded = AddStateDescriptor(faultDescriptor);
                    result = descriptorAdded;
                    // The message carries the parameter id so the rejected fault can be
                    // identified.
                    if (descriptorAdded == false)
                    {
                        var errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRegisterFaultComputation,
                            GetType().FullName, _FunctionNameCreateFault, faultDescriptionParameter.Id);
                        // send an error message
                        if (Kernel != null)
                        {
                            Kernel.ServicesManager.NotifyError(ErrorLevel.HardError,
                            errorMessage);
                        }
                    }
                }
            }
            else
            {
                var errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, GetType().FullName,
                    _FunctionNameCreateFault, _ParameterNameFaultDescriptionParameter);
                // send an error message
                if (Kernel != null)
                {
                    Kernel.ServicesManager.NotifyError(ErrorLevel.HardError, errorMessage);
                }
            }
            return result;
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Attempts every parameter even after a failure and returns true only if all succeeded:
        /// with three parameters where the second fails, the third is still created and the result
        /// is false. An empty configuration returns true; a null one raises a hard error and
        /// returns false.
        /// </summary>
        protected bool CreateFaults(IConfiguration faultsConfiguration)
        {
            var result = false;

            if (faultsConfiguration != null)
            {
                result = true;
                var parameters = faultsConfiguration.GetParameters();
                var nbParameters = parameters.Count;
                for (int k = 0; k < nbParameters; k++)
                {
                    var creationSucceed = CreateFault(parameters[k]);
                    // CreateFault has already run before this test, so a failure never skips later
                    // faults; once false, the result stays false.
                    result = (result == false) ? false : creationSucceed;
                }
            }
            else
            {
                var errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, GetType().FullName,
                    _FunctionNameCreateFaults, _ParameterNameFaultsConfiguration);
                // send an error message
                if (Kernel != null)
                {
                    Kernel.ServicesManager.NotifyError(ErrorLevel.HardError, errorMessage);
                }
            }

            return result;
        }

        /// <summary>
        /// A null or empty path, and a path whose element is missing or not an IConfiguration, each
        /// raise their own hard error and return false; otherwise the configuration overload's
        /// result is returned.
        /// </summary>
        protected bool CreateFaults(string faultsConfigurationFullPath)
        {
            var result = false;

            var fullPathIsCorrect = string.IsNullOrEmpty(faultsConfigurationFullPath) == false;
            if (fullPathIsCorrect)
            {
                // The as-cast turns an element of another type into null, so it is reported the
                // same way as a missing one.
                var existingConfiguration = ParametersManagerTools._GetExistingElement(Kernel, faultsConfigurationFullPath) as IConfiguration;
                if (existingConfiguration != null)
                {
                    result = CreateFaults(existingConfiguration);
                }
                else
                {
                    var errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveConfigurationWithPath,
                       GetType().FullName, _FunctionNameCreateFaults, faultsConfigurationFullPath);
                    // send an error message
                    if (Kernel != null)
                    {
                        Kernel.ServicesManager.NotifyError(ErrorLevel.HardError, errorMessage);
                    }
                }
            }
            else
            {
                var errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNullOrEmpty, GetType().FullName,
                    _FunctionNameCreateFaults, _ParameterNameFaultsConfigurationFullPath);
                // send an error message
                if (Kernel != null)
                {
                    Kernel.ServicesManager.NotifyError(ErrorLevel.HardError, errorMessage);
                }
            }

            return result;
        }

        #endregion

        #region public methods overrides

        /// <summary>
        /// Faults are created first so the descriptors they add are already registered when
        /// base.InitializeComputation runs; swapping the calls would run the base step before any
        /// fault descriptor exists.
        /// </summary>
        public override void InitializeComputation()
        {
            InitializeFaults();
            base.InitializeComputation();
        }

        #endregion
    }
}
