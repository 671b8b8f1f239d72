using System;
using System.Globalization;
using log4net;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using log4net.Repository.Hierarchy;
using log4net.Appender;

namespace ATV71Dtm.Drive.DeviceServices.Common.Connect
{
	/// <summary>
	/// This service is based on functionalities of device bricks involved (SynchronizedModeManager and ContinuousReadWrite).
	/// That's why it will be forbiden to interact directly with device bricks functions from its parent class.
	/// for that reason, the argument of type DeviceBrick in Serice and InputService constructors are deleted
	/// in the current class.
	/// </summary>
	public abstract class SynchronizedModeAsynchronousServiceLoopBase : AsynchronousServiceLoop
	{
		private const string _FunctionNameSynchronizedModeManager = "SynchronizedModeManager";
		private const string _ErrorMsgCanNotFindSynchronizedModeManager = "{0}-{1} : can not find synchronized mode manager.";
		protected const int serviceReturnResultIndex = 0;
		public const string _SynchronizedModeDebugLoggerId = "Dtm.SynchronizedMode";
		private readonly ILog synchronizedModeDebugLogger = LogManager.GetLogger(_SynchronizedModeDebugLoggerId);
		private SynchronizedModeManager synchronizedModeManager = null;

		protected SynchronizedModeAsynchronousServiceLoopBase(string serviceId, IServiceOwner serviceOwner) : base(serviceId, serviceOwner)
		{
		}

		public ILog SynchronizedModeDebugLogger
		{
			get { return this.synchronizedModeDebugLogger; }
		}

		/// <summary>
		/// Update the results of service return with the additionnal results.
		/// </summary>
		/// <param name="serviceReturn">Service returned object.</param>
		/// <param name="additionalResult"> additional Service Status result</param>
		/// <returns>true if success, false otherwise.</returns>
		protected bool UpdateServiceReturnResult(Object[] serviceReturn, bool additionalResult)
		{
			bool result = false;

			if (serviceReturn != null && serviceReturn.Length > 0)
			{
				bool isStatus = (serviceReturn[serviceReturnResultIndex] is bool);
				if (isStatus)
				{
					bool status = (bool)serviceReturn[serviceReturnResultIndex];

					// true and false give false; false and anything gives false; true and true
					// gives true.
					status = status ? additionalResult : false;

					serviceReturn[serviceReturnResultIndex] = status;

					result = true;
				}
			}

			return result;
		}

		protected SynchronizedModeManager SynchronizedModeManager
		{
			// Looks up the manager lazily and caches it only once it is found, so a failed lookup
			// is tried again on the next access.
			get
			{
				if (null == this.synchronizedModeManager)
				{
					this.synchronizedModeManager = SynchronizedModeManager._GetSynchronizedModeManager(kernel);
					if (null == this.synchronizedModeManager)
					{
						// A missing manager is logged and seen through a null result.
						string message = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotFindSynchronizedModeManager, this.GetType().FullName, _FunctionNameSynchronizedModeManager);
						if (SynchronizedModeDebugLogger.IsErrorEnabled)
						{
							SynchronizedModeDebugLogger.Error(message);
						}
					}
				}
				return this.synchronizedModeManager;
			}
		}

		/// <summary>
		/// register the service [AsynchronousServiceLoop] stop required event
		/// to the synchronous-mode manager for the associated device brick
		/// </summary>
		private bool RegisterToSynchronizedModeManager()
		{
			// Fails if no synchronized-mode manager can be found, because this property can
			// return null.
			SynchronizedModeManager synchronizedModeManager = this.SynchronizedModeManager;
			return synchronizedModeManager != null && synchronizedModeManager.AddStopRequiredEvent(stopRequiredEvent);
		}

		/// <summary>
		/// unregister the service [AsynchronousServiceLoop] stop required event
		/// from the synchronous-mode manager for the associated device brick
		/// </summary>
		private bool UnregisterFromSynchronizedModeManager()
		{
			SynchronizedModeManager synchronizedModeManager = this.SynchronizedModeManager;
			return synchronizedModeManager != null && synchronizedModeManager.RemoveStopRequiredEvent(stopRequiredEvent);
		}

		/// <summary>
		/// Registration must succeed before the loop runs. Its result becomes the BeforeRun result.
		/// </summary>
		public override bool BeforeRun(params object[] arguments)
		{
			return RegisterToSynchronizedModeManager();
		}

		/// <summary>
		/// Unregisters on every finish, whether or not the loop was interrupted. Element 0 of the
		/// returned array holds the unregister status, which UpdateServiceReturnResult can combine
		/// further.
		/// </summary>
		public override object[] AfterRun(bool interupted, params object[] arguments)
		{
			bool status = UnregisterFromSynchronizedModeManager();
			return new object[] { status };
		}
	}
}
