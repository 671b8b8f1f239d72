using System;
using System.Globalization;

using ArchitectureLayer.Architecture;

using ATV71Dtm.Services.Common.Common.DataStorageTools;

using ParametersManager.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Parameters;

using log4net;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
	/// <summary>
	/// Représente le jeu des paramètres d'état du variateur.
	/// </summary>
	[Flags]
	public enum LockStates
	{
		/// <summary>
		/// Read access.
		/// </summary>
		Read = 0x00000000,

		/// <summary>
		/// Write access on the command register.
		/// </summary>
		WriteCommand = 0x00000001,

		/// <summary>
		/// Write access on the reference register.
		/// </summary>
		WriteReference = 0x00000002,

		/// <summary>
		/// Write access on drive parameters (but not the commands and speed reference).
		/// </summary>
		WriteParameters = 0x00000004,

		/// <summary>
		/// Total read/write access on drive parameters (but not the commands and speed reference).
		/// </summary>
		ReadWriteParameters = 0x00000008,

		/// <summary>
		/// Strategy do not check for consistency (for CB ISV mode).
		/// </summary>
		DisableConsistency = 0x00000010,

		/// <summary>
		/// Unused.
		/// </summary>
		UnusedBit5 = 0x00000020,

		/// <summary>
		/// Ask for the current lock state.
		/// </summary>
		AskLockState = 0x00000040,

		/// <summary>
		/// Give write access on all the drive.
		/// No other state can be added.
		/// </summary>
		PowerSuiteRequest = 0x00000080,

		/// <summary>
		/// All lock bits together.
		/// </summary>
		LockBits = 0x1f,
	}

	/// <summary>
	/// Utilitaire fournissant toutes les méthodes nécessaires à la gestion d'état du variateur.
	/// </summary>
	public class DriveStatesTools
	{
		#region Static attributes

		/// <summary>
		/// Static because _HasEepromAccessRunning is static; the model id and configuration id are
		/// public constants, so changing them moves every path built here.
		/// </summary>
		private static readonly string _StateParametersRelativePath =
			ElementPath._CreatePathFromNodes
				(ElementPath._CreateNode("MDL", _StateParametersModelId), ElementPath._CreateNode("CFG", _StateParametersConfigurationId));

		/// <summary>
		/// The ETI path is only used to read the drive status word and to tag warning messages.
		/// </summary>
		private static readonly string _ETIParameterPath = ElementPath._CreatePathFromNodes(_StateParametersRelativePath, ElementPath._CreateNode("PRM", _ETIParameterId));

		#endregion Static attributes


		#region Constants

		/// <summary>
		/// Function names used only as the second argument of the log message formats.
		/// </summary>
		private const string _FunctionNameDriveStatesTools = "DriveStatesTools";
		private const string _FunctionNameHasEepromAccessRunning = "HasEepromAccessRunning";
		private const string _FunctionNameGetEepromAccess = "_GetEepromAccess";
		private const string _FunctionNameReleaseEepromAccess = "_ReleaseEepromAccess";

		private const string _ParameterNameKernel = "kernel";
		private const string _ParameterNameServiceTools = "serviceTools";
		private const string _ParameterNameParametersManager = "parametersManager";

		/// <summary>
		/// Every format takes the full type name then the function name; the third argument is a
		/// thread name, parameter name or path.
		/// </summary>
		private const string _ErrorMsgParameterCanNotBeNull = "{0}-{1} : parameter \"{2}\" can not be null.";
		private const string _WarningMsgCanNotGetParameter = "{0}-{1} : can not get the parameter \"{2}\".";
		private const string _WarningMsgCanNotGetLockObject = "{0}-{1} : can not get lock object.";
		private const string _WarningMsgCanNotConnectToDrive = "{0}-{1} : can not connect to drive.";
		private const string _WarningMsgCanNotDisconnectFromDrive = "{0}-{1} : can not disconnect from drive.";
		private const string _InfoMsgTryToGetEepromAccess = "{0}-{1} : \"{2}\" try to get eeprom exclusive access.";
		private const string _InfoMsgHasGotEepromAccess = "{0}-{1} : \"{2}\" has got eeprom exclusive access.";
		private const string _InfoMsgHasFailedToGetEepromAccess = "{0}-{1} : \"{2}\" has failed to get eeprom exclusive access.";
		private const string _InfoMsgHasReleasedEepromAccess = "{0}-{1} : \"{2}\" has released eeprom exclusive access.";


		/// <summary>
		/// The id of the states parameters model.
		/// </summary>
		public const string _StateParametersModelId = "DeviceParameters";

		/// <summary>
		/// The id of the states parameters configuration.
		/// </summary>
		public const string _StateParametersConfigurationId = "RAM";

		private const string _ETIParameterId = "ETI";
		/// <summary>
		/// Only bit 0 of ETI is tested; the other bits of the status word are ignored.
		/// </summary>
		private const ushort _EtiEepromAccessRunningFlag = 0x0001;
		private const ushort _EtiNoEepromAccessRunningValue = 0x0000;
		/// <summary>
		/// A zero wait makes Monitor.TryEnter return at once, which gives the non-blocking
		/// overloads.
		/// </summary>
		private const int _NullWaitTime = 0;

		/// <summary>
		/// It doesn't take time to enter into a critical section.
		/// </summary>
		public const int _NullElapsedTime = 0;

		/// <summary>
		/// Key of the lock object in the DTM data storage, so every instance and static call
		/// sharing a kernel locks the same object.
		/// </summary>
		private const string _EepromAccessLockObjectId = "EepromAccessLockObject";

		/// <summary>
		/// Creates the lock on first request; later requests for the same key are expected to
		/// return the stored instance.
		/// </summary>
		private class EepromAccessLockObjectCreator : ATV71Dtm.Services.Common.Common.DtmStorage.IDataParameterLessCreator
		{
			#region IDataParameterLessCreator Members

			public object CreateData()
			{
				return new object();
			}

			#endregion
		}

		/// <summary>
		/// Le log des accès à l'EEPROM des classes de DriveDefinition.
		/// </summary>
		public const string _DtmDriveDriveStateToolsDebugLoggerId = "Dtm.Drive.DriveStateTools";

		#endregion Constants


		#region Attributes

		private readonly IKernel kernel;
		private readonly object eepromAccessLockObject;

		#endregion Attributes


		#region Constructors

		/// <summary>
		/// Initialise une nouvelle instance de la classe DriveStatesTools.
		/// </summary>
		/// <param name="kernel">Le noyau hébergeant les services d'accès aux données.</param>
		public DriveStatesTools(IKernel kernel)
		{
			this.kernel = kernel;
			// The lock is fetched once and kept, so the instance methods lock the same object as
			// the kernel-based static methods.
			this.eepromAccessLockObject = DataStorageTools._GetDtmDataWithCreate(kernel, _EepromAccessLockObjectId, new EepromAccessLockObjectCreator());
		}

		#endregion Constructors


		#region Functions

		/// <summary>
		/// Démarre un accès exclusif en écriture à la mémoire EEPROM à la variateur.
		/// <para>Non bloquant.</para>
		/// </summary>
		/// <param name="kernel">Le noyau hébergeant les services d'accès aux données.</param>
		/// <returns><see langword="true"/> en cas d'accès accordé, <see langword="false"/> sinon.</returns>
		public static bool _GetEepromAccess(IKernel kernel)
		{
			return _GetEepromAccess(kernel, _NullWaitTime);
		}

		/// <summary>
		/// Démarre un accès exclusif en écriture à la mémoire EEPROM à la variateur.
		/// <para>Non bloquant.</para>
		/// </summary>
		/// <returns><see langword="true"/> en cas d'accès accordé, <see langword="false"/> sinon.</returns>
		public bool GetEepromAccess()
		{
			return GetEepromAccess(_NullWaitTime);
		}

		/// <summary>
		/// Démarre un accès exclusif en écriture à la mémoire EEPROM à la variateur.
		/// <para>Bloquant pendant le temps donné.</para>
		/// </summary>
		/// <param name="kernel">Le noyau hébergeant les services d'accès aux données.</param>
		/// <param name="waitTime">Le temps maximal d'attente du verrou.</param>
		/// <returns><see langword="true"/> en cas d'accès accordé, <see langword="false"/> sinon.</returns>
		public static bool _GetEepromAccess(IKernel kernel, int waitTime)
		{
			// Creates the lock object if missing, so a first call through this path still gets a
			// usable lock.
			object lockObject = DataStorageTools._GetDtmDataWithCreate(kernel, _EepromAccessLockObjectId, new EepromAccessLockObjectCreator());
			return _GetEepromAccess(lockObject, waitTime);
		}

		/// <summary>
		/// Démarre un accès exclusif en écriture à la mémoire EEPROM à la variateur.
		/// <para>Bloquant pendant le temps donné.</para>
		/// </summary>
		/// <param name="waitTime">Le temps maximal d'attente du verrou.</param>
		/// <returns><see langword="true"/> en cas d'accès accordé, <see langword="false"/> sinon.</returns>
		public bool GetEepromAccess(int waitTime)
		{
			return _GetEepromAccess(eepromAccessLockObject, waitTime);
		}

		/// <summary>
		/// Démarre un accès exclusif en écriture à la mémoire EEPROM à la variateur.
		/// <para>Bloquant pendant le temps donné.</para>
		/// </summary>
		/// <param name="lockObject">Le mécanisme de verrou à utiliser.</param>
		/// <param name="waitTime">Le temps maximal d'attente du verrou.</param>
		/// <returns><see langword="true"/> en cas d'accès accordé, <see langword="false"/> sinon.</returns>
		private static bool _GetEepromAccess(object lockObject, int waitTime)
		{
			bool eepromAccessGranted = false;

			if (lockObject != null)
			{
				// The logger is fetched per call; thread names are logged to trace which thread
				// holds the EEPROM lock.
				ILog log = LogManager.GetLogger(_DtmDriveDriveStateToolsDebugLoggerId);
				if (log.IsInfoEnabled)
				{
					log.InfoFormat(CultureInfo.InvariantCulture, _InfoMsgTryToGetEepromAccess, typeof(DriveStatesTools).FullName, _FunctionNameGetEepromAccess, System.Threading.Thread.CurrentThread.Name);
				}

				// Monitor is reentrant: a thread that already holds the lock succeeds again and
				// must release once per successful call.
				eepromAccessGranted = System.Threading.Monitor.TryEnter(lockObject, waitTime);

				if (log.IsInfoEnabled)
				{
					if (eepromAccessGranted)
					{
						log.InfoFormat(CultureInfo.InvariantCulture, _InfoMsgHasGotEepromAccess, typeof(DriveStatesTools).FullName, _FunctionNameGetEepromAccess, System.Threading.Thread.CurrentThread.Name);
					}
					else
					{
						log.InfoFormat(CultureInfo.InvariantCulture, _InfoMsgHasFailedToGetEepromAccess, typeof(DriveStatesTools).FullName, _FunctionNameGetEepromAccess, System.Threading.Thread.CurrentThread.Name);
					}
				}
			}
			else
			{
				// A null lock means no access is granted; the caller gets false and only a warning
				// is logged.
				ILog log = LogManager.GetLogger(_DtmDriveDriveStateToolsDebugLoggerId);
				if (log.IsWarnEnabled)
				{
					// The ETI path is passed as an extra format argument, but the warning format
					// only uses the first two.
					log.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetLockObject, typeof(DriveStatesTools).FullName, _FunctionNameGetEepromAccess, _ETIParameterPath);
				}
			}

			return eepromAccessGranted;
		}

		/// <summary>
		/// Stoppe l'accès exclusif en écriture à la mémoire EEPROM du variateur courant.
		/// </summary>
		/// <param name="kernel">Le noyau hébergeant les services d'accès aux données.</param>
		public static void _ReleaseEepromAccess(IKernel kernel)
		{
			// Unlike acquisition, release does not create the lock object.
			object lockObject = DataStorageTools._GetDtmData(kernel, _EepromAccessLockObjectId);
			_ReleaseEepromAccess(lockObject);
		}

		/// <summary>
		/// Stoppe l'accès exclusif en écriture à la mémoire EEPROM du variateur courant.
		/// </summary>
		public void ReleaseEepromAccess()
		{
			// Releases through the kernel storage, not the cached field; both are expected to
			// refer to the same object.
			_ReleaseEepromAccess(kernel);
		}

		/// <summary>
		/// Stoppe l'accès exclusif en écriture à la mémoire EEPROM du variateur courant.
		/// </summary>
		/// <param name="lockObject">Le mécanisme de verrou à utiliser.</param>
		private static void _ReleaseEepromAccess(object lockObject)
		{
			if (lockObject != null)
			{
				// Monitor.Exit throws SynchronizationLockException when the calling thread does
				// not hold the lock, so release only after a successful get on the same thread.
				System.Threading.Monitor.Exit(lockObject);

				ILog log = LogManager.GetLogger(_DtmDriveDriveStateToolsDebugLoggerId);
				if (log.IsInfoEnabled)
				{
					log.InfoFormat(CultureInfo.InvariantCulture, _InfoMsgHasReleasedEepromAccess, typeof(DriveStatesTools).FullName, _FunctionNameReleaseEepromAccess, System.Threading.Thread.CurrentThread.Name);
				}
			}
			else
			{
				ILog log = LogManager.GetLogger(_DtmDriveDriveStateToolsDebugLoggerId);
				if (log.IsWarnEnabled)
				{
					log.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetLockObject, typeof(DriveStatesTools).FullName, _FunctionNameReleaseEepromAccess, _ETIParameterPath);
				}
			}
		}

		/// <summary>
		/// Détermine si le variateur est en pleine opération sur la mémoire EEPROM de son jeu de paramètres.
		/// <para>Ici on ne tiens pas compte que si la communication est arrêté pour permettre l'alimentation des modules, cela n'est pas possible,
		/// pour vérifier par exemple le CRC de l'EEPROM on va retourner true.</para>
		/// </summary>
		/// <param name="serviceTools">La communication avec l'appareil.</param>
		/// <param name="parametersManager">Le gestionnaire de paramètres de l'appareil.</param>
		/// <returns><see langword="true"/> si le variateur est en pleine opération sur son EEPROM, <see langword="false"/> sinon.</returns>
		public static bool _HasEepromAccessRunning(ServiceTools serviceTools, IParametersManagerPort parametersManager)
		{
			// With zero elapsed time the loop below reads ETI once and returns.
			return _HasEepromAccessRunning(serviceTools, parametersManager, _NullElapsedTime);
		}

		/// <summary>
		/// Détermine si le variateur est en pleine opération sur la mémoire EEPROM de son jeu de paramètres.
		/// <para>Ici on ne tiens pas compte que si la communication est arrêté pour permettre l'alimentation des modules, cela n'est pas possible,
		/// pour vérifier par exemple le CRC de l'EEPROM on va retourner true.</para>
		/// </summary>
		/// <param name="serviceTools">La communication avec l'appareil.</param>
		/// <param name="parametersManager">Le gestionnaire de paramètres de l'appareil.</param>
		/// <param name="waitTime">Le temps en ms pendant lequel on doit tenter de vérifier si l'EEPROM s'écrit.</param>
		/// <returns><see langword="true"/> si le variateur est en pleine opération sur son EEPROM, <see langword="false"/> sinon.</returns>
		public static bool _HasEepromAccessRunning(ServiceTools serviceTools, IParametersManagerPort parametersManager, int waitTime)
		{
			// Defaults to true: any null argument, missing parameter, failed connection or null
			// read reports the EEPROM as busy, so callers hold off rather than write.
			bool isEepromAccessRunning = true;

			if (serviceTools != null)
			{
				if (parametersManager != null)
				{
					IParameter parameterETI = parametersManager.GetElement(_ETIParameterPath) as IParameter;
					if (parameterETI != null)
					{
						// Opens a read-only connection for the poll; it is closed again before
						// returning.
						ServiceTools.ConnectionManagerTool connectionToDrive = new ServiceTools.ConnectionManagerTool(serviceTools, LockStates.Read);
						bool isConnected = connectionToDrive.Connect();
						if (isConnected)
						{
							// TickCount wraps after about 24.9 days, but the subtraction of two
							// ints still gives the correct elapsed time across the wrap.
							int beginTick = Environment.TickCount;
							int elapsedTick = 0;
							do
							{
								// A null read keeps the previous value, so the loop keeps polling
								// until the wait time runs out.
								object isEepromAccessRunningAsObject = serviceTools.ReadFunction(parameterETI);
								if (isEepromAccessRunningAsObject != null)
								{
									// The unboxing cast requires the read value to be a boxed
									// ushort; any other boxed type throws InvalidCastException.
									ushort isEepromAccessRunningAsUInt16 = (ushort)isEepromAccessRunningAsObject;
									isEepromAccessRunning = (isEepromAccessRunningAsUInt16 & _EtiEepromAccessRunningFlag) != _EtiNoEepromAccessRunningValue;
								}

								elapsedTick = Environment.TickCount - beginTick;
							} while (isEepromAccessRunning && elapsedTick <= waitTime);

							// A failed disconnect is only logged; the result already read is still
							// returned.
							bool isDisconnected = connectionToDrive.Disconnect();
							if (!isDisconnected)
							{
								ILog log = LogManager.GetLogger(_DtmDriveDriveStateToolsDebugLoggerId);
								if (log.IsWarnEnabled)
								{
									log.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotDisconnectFromDrive, typeof(DriveStatesTools).FullName, _FunctionNameHasEepromAccessRunning);
								}
							}
						}
						else
						{
							ILog log = LogManager.GetLogger(_DtmDriveDriveStateToolsDebugLoggerId);
							if (log.IsWarnEnabled)
							{
								log.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotConnectToDrive, typeof(DriveStatesTools).FullName, _FunctionNameHasEepromAccessRunning);
							}
						}
					}
					else
					{
						ILog log = LogManager.GetLogger(_DtmDriveDriveStateToolsDebugLoggerId);
						if (log.IsWarnEnabled)
						{
							log.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetParameter, typeof(DriveStatesTools).FullName, _FunctionNameHasEepromAccessRunning, _ETIParameterPath);
						}
					}
				}
				else
				{
					// The formatted message is neither logged nor thrown; the method just returns
					// true.
					string.Format
						(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(DriveStatesTools).FullName, _FunctionNameHasEepromAccessRunning, _ParameterNameParametersManager);
				}
			}
			else
			{
				string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, typeof(DriveStatesTools).FullName, _FunctionNameHasEepromAccessRunning, _ParameterNameServiceTools);
			}

			return isEepromAccessRunning;
		}

		#endregion Functions
	}
}
