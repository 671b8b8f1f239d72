/*
 * Tracks whether synchronized mode is being managed, and turns the signalling of any registered
 * wait handle into an end request that subscribers are told about. StartSynchronizedModeManagement
 * subscribes to global communication loss. If that works, it clears the end flag and launches a
 * background detector thread. EndSynchronizedModeManagement aborts the detector and unsubscribes.
 * Adding or removing a stop handle restarts the detector so that it waits on the current list. The
 * manager and every detector thread share one handle list and one end-request state object, which
 * guards its flag and event with its own lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;

using log4net;

using DD.SysDev.Architecture;

using ATV71Dtm.Services.Common.Common.DtmStorage;
using ATV71Dtm.Services.Common.Common.DataStorageTools;

using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Connect
{
    /// <summary>
    /// Start, End, Add and Remove change the manager's fields on the caller's thread with no lock
    /// except the list lock. Only detector threads run alongside them, and those touch just their
    /// list copy and the end-request state.
    /// </summary>
    public class SynchronizedModeManager : IAsynchronousServiceLauncher
    {
        // ==============================================================
        // Constantes
        private const String _FunctionNameSynchronizedModeManager = "SynchronizedModeManager";
        private const String _FunctionNameManageCommunicationLoss = "ManageCommunicationLoss";

        private const String _FunctionNameStartSynchronizedModeManagement = "StartSynchronizedModeManagement";
        private const String _FunctionNameEndSynchronizedModeManagement = "EndSynchronizedModeManagement";

        private const String _FunctionNameAddStopRequiredEvent = "AddStopRequiredEvent";
        private const String _FunctionNameRemoveStopRequiredEvent = "RemoveStopRequiredEvent";
        private const String _FunctionNameSynchronizedModeEndDetection = "_SynchronizedModeEndDetection";

        private const String _ParameterNameKernel = "kernel";
        private const String _ParameterNameStopHandle = "stopHandle";

        private const String _ErrorMsgParameterCanNotBeNull = "{0}-{1} : parameter \"{2}\" can not be null.";

        private const String _ErrorMsgCanNotFindFunctionsManagerFromPath = "{0}-{1} : can not find functions manager from path \"{2}\".";
        private const String _ErrorMsgSynchronizedModeManagementHasNotBeenEnded = "{0}-{1} : error : synchronized mode management has not been ended.";
        private const String _ErrorMsgSynchronizedModeManagementHasNotBeenStarted = "{0}-{1} : error : synchronized mode management has not been started.";

        private const String _InfoMsgStartSynchronizedModeDetection = "{0}-{1} : info : start synchronized mode detection.";

        private const String _InfoMsgSynchronizedModeDetectionStartWaitingHandles = "{0}-{1} : info : synchronized mode detection : start waiting for \"{2}\" handles.";
        private const String _InfoMsgSynchronizedModeDetectionStopWaitingHandles = "{0}-{1} : info : synchronized mode detection : stop waiting for \"{2}\" handles.";

        private const String _InfoMsgAddSynchronizedModeDetectionWaitHandle = "{0}-{1} : info : add synchronized mode detection handle.";
        private const String _InfoMsgRemoveSynchronizedModeDetectionWaitHandle = "{0}-{1} : info : remove synchronized mode detection handle.";

        private const String _InfoMsgStartManagingSynchronizedMode = "{0}-{1} : info : start managing synchronized mode.";
        private const String _InfoMsgEndManagingSynchronizedMode = "{0}-{1} : info : stop managing synchronized mode.";

        /// <summary>
        /// Key under which the manager is stored in DTM data storage; _GetSynchronizedModeManager
        /// reads it back with the same key.
        /// </summary>
        public const String _SynchronizedModeManagerDataId = "SynchronizedModeManager";

        private const String _FunctionsManagerPath = "ATV71#FunctionModule#FunctionModule.DD.UserFunctions";
        private const String _DiconnectFunctionId = "Disconnect";

        // debug logger Id
        public const String _DtmSynchronizedModeDebugLoggerId = "Dtm.SynchronizedMode";

        // attributs protégés
        protected readonly IKernel kernel;

        // attributs privés
        private Boolean isManaging = false;

        /// <summary>
        /// This same list is shared with the detector data. Detector threads copy it under its
        /// lock when they start, so changing it after that has no effect until
        /// UpdateSynchronizationEndDetection starts a new thread.
        /// </summary>
        private List<WaitHandle> stopHandles = new List<WaitHandle>();

        /// <summary>
        /// The detector thread that is currently waiting. It is null before the first start, after
        /// DeleteSynchronizationEndDetection, and after an update that found the handle list empty.
        /// </summary>
        private Thread currentSynchronizedModeEndDetector = null;
        /// <summary>
        /// Shared with every detector thread through the detector data, so the flag can be set from
        /// a detector thread while the manager reads or clears it.
        /// </summary>
        private SynchronizedModeEndRequestState endRequestState = new SynchronizedModeEndRequestState();

        /// <summary>
        /// A single instance handed to every detector thread. It holds references to the manager's
        /// own state and list, so a thread sees list changes only if they happen before it copies
        /// the list at start.
        /// </summary>
        private SynchronizedModeEndRequestDetectorData synchronizedModeEndRequestDetectorData = new SynchronizedModeEndRequestDetectorData();

        readonly ILog synchronizedModeDebugLogger = LogManager.GetLogger(_DtmSynchronizedModeDebugLoggerId);
        // ==============================================================
        public SynchronizedModeManager(IKernel kernel)
        {
            this.kernel = kernel;
            
            // On établit les relations nécessaires entre les soubobjets permettant d'informer l'ensemble des objets concernés d'une évenenement
            endRequestState.SynchronizedModeDebugLogger = SynchronizedModeDebugLogger;
            
            // References, not copies, are passed, so a detector setting EndIsRequested changes
            // this manager's state and raises its subscribers' handlers.
            synchronizedModeEndRequestDetectorData.EndRequestState = endRequestState;
            synchronizedModeEndRequestDetectorData.StopHandles = stopHandles;
        }
        
        // ==============================================================
        /// <summary>
        /// active le mode synchronisé
        /// </summary>
        /// <returns>false en cas d'échec</returns>
        public Boolean StartSynchronizedModeManagement()
        {
            Boolean success = false;

            // A second start while managing changes nothing and returns false after logging an
            // error.
            if (IsManaging == false)
            {
                endRequestState.EndIsRequested = false;

                // Any detector left over is aborted first, so it cannot set the flag again after
                // it is cleared.
                DeleteSynchronizationEndDetection();

                // If subscribing fails, the manager stays not managing with no detector running,
                // and false goes back to the caller.
                success = ServiceTools._SubscribeToGlobalCommunicationLoss(kernel, new CommunicationStateData.CommunicationLossDelegate(ManageCommunicationLoss));

                if (success == true)
                {
                    // On efface notamment les états liés à "StopSynchronizedModeRequested"
                    endRequestState.Reset();
                    
                    // Handles registered before this point are watched from now on.
                    isManaging = true;
                    // With no registered handles no thread starts, and detection stays idle until
                    // AddStopRequiredEvent adds one.
                    UpdateSynchronizationEndDetection();

                    if (SynchronizedModeDebugLogger.IsInfoEnabled)
                    {
                        String strMessage = String.Format(CultureInfo.InvariantCulture, _InfoMsgStartManagingSynchronizedMode,
                            GetType().FullName, _FunctionNameStartSynchronizedModeManagement);
                        SynchronizedModeDebugLogger.Info(strMessage);
                    }
                }
            }
            else
            {
                String strMessage = String.Format(CultureInfo.InvariantCulture,
                    _ErrorMsgSynchronizedModeManagementHasNotBeenEnded, GetType().FullName, _FunctionNameStartSynchronizedModeManagement);

                if (SynchronizedModeDebugLogger.IsErrorEnabled)
                {
                    SynchronizedModeDebugLogger.Error(strMessage);
                }
            }

            return success;
        }

        /// <summary>
        /// désactive le mode synchronisé
        /// </summary>
        /// <returns>false en cas d'échec</returns>
        public Boolean EndSynchronizedModeManagement()
        {
            Boolean success = false;

            if (IsManaging == true)
            {
                // The detector is aborted before the flag is cleared below, so it cannot set the
                // flag back to true afterwards.
                DeleteSynchronizationEndDetection();

                // The unsubscribe result becomes the return value, but the rest of the shutdown
                // runs whatever it is.
                success = ServiceTools._UnsubscribeFromGlobalCommunicationLoss(kernel, new CommunicationStateData.CommunicationLossDelegate(ManageCommunicationLoss));

                if (SynchronizedModeDebugLogger.IsInfoEnabled)
                {
                    String strMessage = String.Format(CultureInfo.InvariantCulture, _InfoMsgEndManagingSynchronizedMode,
                        GetType().FullName, _FunctionNameEndSynchronizedModeManagement);
                    SynchronizedModeDebugLogger.Info(strMessage);
                }

                // On efface notamment les états liés à "StopSynchronizedModeRequested"
                endRequestState.EndIsRequested = false;

                // Set even when unsubscribing failed, so a later start is allowed; the caller sees
                // the failure only through the returned false.
                isManaging = false;
            }
            else
            {
                // Ending while not managing is only logged and returns false.
                String strMessage = String.Format(CultureInfo.InvariantCulture,
                    _ErrorMsgSynchronizedModeManagementHasNotBeenStarted, GetType().FullName, _FunctionNameEndSynchronizedModeManagement);

                if (SynchronizedModeDebugLogger.IsErrorEnabled)
                {
                    SynchronizedModeDebugLogger.Error(strMessage);
                }
            }

            return success;
        }

        /// <summary>
        /// indique si on est en mode synchronisé ou non
        /// </summary>
        public Boolean IsManaging
        {
            get { return isManaging; }
            // This changes the flag alone, without starting or stopping detection or touching the
            // subscription.
            protected set { isManaging = value; }
        }

        /// <summary>
        /// indique si l'attente de l'arrêt du mode synchronisé a été requis par un des services arrêtés par la perte de communication.
        /// </summary>
        public Boolean IsStopSynchronizedModeRequested
        {
            get
            {
                // Read under the state object's lock. Once a signalled handle sets it, it stays
                // true until the next start or end clears it.
                return endRequestState.EndIsRequested;
            }
        }

        // ----------------------------------------------------
        // Gestion des logs
        protected ILog SynchronizedModeDebugLogger { get { return synchronizedModeDebugLogger; } }

        // ==============================================================

        public static SynchronizedModeManager _GetSynchronizedModeManager(IKernel kernel)
        {
            // The as cast turns a null result, or a stored object of another type, into null.
            // Nothing is created here.
            return DataStorageTools._GetDtmData(kernel, _SynchronizedModeManagerDataId) as SynchronizedModeManager;
        }

        /// <summary>
        /// Returns true for any non-null handle, including one that is already registered. Only a
        /// new handle restarts detection. The list is locked only against the detector threads'
        /// copy, so this method is meant to be called from a single thread.
        /// </summary>
        public Boolean AddStopRequiredEvent(WaitHandle stopHandle)
        {
            Boolean success = false;

            if (stopHandle != null)
            {
                // Duplicates are skipped, so the detector's copy never holds one handle twice.
                // Example: adding h1 twice leaves one entry and starts only one new detector.
                Boolean present = stopHandles.Contains(stopHandle);

                if (present == false)
                {
                    lock (stopHandles) { stopHandles.Add(stopHandle); }

                    if (SynchronizedModeDebugLogger.IsInfoEnabled)
                    {
                        String strMessage = String.Format(CultureInfo.InvariantCulture, _InfoMsgAddSynchronizedModeDetectionWaitHandle, GetType().FullName, _FunctionNameAddStopRequiredEvent);
                        SynchronizedModeDebugLogger.Info(strMessage);
                    }

                    // The new handle joins the next detector's copy. While not managing this does
                    // nothing, and the handle is picked up by the next start.
                    UpdateSynchronizationEndDetection();
                }

                success = true;
            }
            else
            {
                String strMessage = String.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull,
                    GetType().FullName, _FunctionNameAddStopRequiredEvent, _ParameterNameStopHandle);

                if (SynchronizedModeDebugLogger.IsErrorEnabled)
                {
                    SynchronizedModeDebugLogger.Error(strMessage);
                }
            }

            return success;
        }

        /// <summary>
        /// Returns true for any non-null handle, registered or not. Only a registered handle
        /// changes the list and restarts detection; an unknown one skips everything.
        /// </summary>
        public Boolean RemoveStopRequiredEvent(WaitHandle stopHandle)
        {
            Boolean success = false;

            if (stopHandle != null)
            {
                Boolean present = stopHandles.Contains(stopHandle);

                if (present == true)
                {
                    // A handle signalled before its removal requests the end, as the detector
                    // aborted below would have done.
                    if (IsManaging && stopHandle.WaitOne(0))
                    {
                        endRequestState.EndIsRequested = true;
                    }

                    lock (stopHandles) { stopHandles.Remove(stopHandle); }

                    if (SynchronizedModeDebugLogger.IsInfoEnabled)
                    {
                        String strMessage = String.Format(CultureInfo.InvariantCulture, _InfoMsgRemoveSynchronizedModeDetectionWaitHandle, GetType().FullName, _FunctionNameRemoveStopRequiredEvent);
                        SynchronizedModeDebugLogger.Info(strMessage);
                    }

                    // Restarts detection on the shortened list. When the list becomes empty, the
                    // old detector is aborted and none replaces it.
                    UpdateSynchronizationEndDetection();
                }

                success = true;
            }
            else
            {
                String strMessage = String.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull, 
                    GetType().FullName, _FunctionNameRemoveStopRequiredEvent, _ParameterNameStopHandle);

                if (SynchronizedModeDebugLogger.IsErrorEnabled)
                {
                    SynchronizedModeDebugLogger.Error(strMessage);
                }
            }

            return success;
        }

        /// <summary>
        /// Replaces the running detector with one that waits on the current handle list.
        /// </summary>
        public void UpdateSynchronizationEndDetection()
        {
            // While not managing, the list can change freely; StartSynchronizedModeManagement
            // calls this again once managing begins.
            if ((IsManaging == true))
            {
                Thread currentSynchronizationEndDetectorTmp = null;

                if (stopHandles.Count > 0)
                {
                    // A fresh thread is needed for each update because a detector copies the list
                    // only once, when it starts.
                    currentSynchronizationEndDetectorTmp = new Thread(new ParameterizedThreadStart(SynchronizedModeManager._SynchronizedModeEndDetection));
                    // As a background thread, the detector does not keep the process alive while
                    // it waits.
                    currentSynchronizationEndDetectorTmp.IsBackground = true;
                    currentSynchronizationEndDetectorTmp.Start(synchronizedModeEndRequestDetectorData);
                }

                // The new detector starts before the old one is aborted, so a handle in both lists
                // is watched throughout the swap.
                if (currentSynchronizedModeEndDetector != null)
                {
                    // Abort raises ThreadAbortException in the old detector. If that thread had
                    // already set the end flag, the flag stays set.
                    currentSynchronizedModeEndDetector.Abort();
                }

                // Null when the list was empty, so the next update or delete finds nothing to
                // abort.
                currentSynchronizedModeEndDetector = currentSynchronizationEndDetectorTmp;
            }
        }

        /// <summary>
        /// Aborts and forgets the detector without touching the handle list, the flag or the
        /// subscription.
        /// </summary>
        public void DeleteSynchronizationEndDetection()
        {
            if (currentSynchronizedModeEndDetector != null)
            {
                ThreadState state = currentSynchronizedModeEndDetector.ThreadState;

                // Only a started thread that is not already aborting is aborted: Abort on an
                // unstarted thread throws ThreadStateException, and one already aborting needs
                // nothing more.
                if ((state != ThreadState.Aborted)
                    && (state != ThreadState.AbortRequested)
                    && (state != ThreadState.Unstarted))
                {
                    currentSynchronizedModeEndDetector.Abort();
                }

                // The reference is dropped in every case, so the next update starts from no
                // detector.
                currentSynchronizedModeEndDetector = null;
            }
        }

        /// <summary>
        /// Subscriptions are stored on the shared state object. Handlers therefore run on whichever
        /// thread sets the flag to true (the detector thread or a RemoveStopRequiredEvent caller)
        /// while that object's lock is held.
        /// </summary>
        public event SynchronizedModeEndRequestedDelegate SynchronizedModeEndRequested
        {
            add { endRequestState.EndRequested += value; }
            remove { endRequestState.EndRequested -= value; }
        }

        protected void ManageCommunicationLoss()
        {
        }
        // ===============================================
        private static void _SynchronizedModeEndDetection(Object data)
        {
            // Static and given everything through its argument, so the thread holds no reference
            // to the manager; the logger is fetched by its id rather than from the manager.
            ILog synchronizedModeDebugLoggerTmp = LogManager.GetLogger(_DtmSynchronizedModeDebugLoggerId);

            if (synchronizedModeDebugLoggerTmp.IsInfoEnabled)
            {
                String strMessage = String.Format(CultureInfo.InvariantCulture, _InfoMsgStartSynchronizedModeDetection,
                    typeof(SynchronizedModeManager).FullName, _FunctionNameSynchronizedModeEndDetection);
                synchronizedModeDebugLoggerTmp.Info(strMessage);
            }

            // The cast expects the detector data object passed to Thread.Start in
            // UpdateSynchronizationEndDetection.
            SynchronizedModeEndRequestDetectorData synchronizedModeEndRequestDetectorData = (SynchronizedModeEndRequestDetectorData)data;
            SynchronizedModeEndRequestState endRequestState = synchronizedModeEndRequestDetectorData.EndRequestState;
            List<WaitHandle> stopHandles = synchronizedModeEndRequestDetectorData.StopHandles;

            WaitHandle[] waitHandles;
            // Copying under the lock gives a fixed array. Later Add or Remove calls therefore do
            // not disturb this wait; they start a replacement detector instead.
            lock (stopHandles)
            {
                waitHandles = new WaitHandle[stopHandles.Count];
                stopHandles.CopyTo(waitHandles);
            }

            if (synchronizedModeDebugLoggerTmp.IsInfoEnabled)
            {
                String strMessage = String.Format(CultureInfo.InvariantCulture, _InfoMsgSynchronizedModeDetectionStartWaitingHandles,
                    typeof(SynchronizedModeManager).FullName, _FunctionNameSynchronizedModeEndDetection, waitHandles.Length);
                synchronizedModeDebugLoggerTmp.Info(strMessage);
            }

            // WaitAny rejects an empty array, so with no handles the thread only logs and ends.
            if (waitHandles.Length > 0)
            {
                // Blocks with no timeout until any one handle is signalled or the thread is
                // aborted; an abort skips everything after this point.
                WaitHandle.WaitAny(waitHandles);
            }

            if (synchronizedModeDebugLoggerTmp.IsInfoEnabled)
            {
                String strMessage = String.Format(CultureInfo.InvariantCulture, _InfoMsgSynchronizedModeDetectionStopWaitingHandles,
                    typeof(SynchronizedModeManager).FullName, _FunctionNameSynchronizedModeEndDetection, waitHandles.Length);
                synchronizedModeDebugLoggerTmp.Info(strMessage);
            }

            if (waitHandles.Length > 0)
            {
                // Setting true raises EndRequested only when the flag was false. Example: if two
                // handles are signalled one after the other, there is one notification, because
                // this detector ends after the first.
                endRequestState.EndIsRequested = true;
            }
        }

        // Méthode de l'interface IAsynchronousServiceLauncher
        public void NotifyAsynchronousServiceExecutionFinished(string serviceId, IServiceOwner owner, object[] result)
        {
        }

        // Classes internes

        // SynchronizedModeEndRequestState
        /// <summary>
        /// Permet de regrouper l'ensemble des attributs concernant l'état de l'attente de l'arrêt du mode synchronisé à la suite de la perte de communication.
        /// </summary>
        private class SynchronizedModeEndRequestState
        {
            private const String _FunctionNameEndIsRequested = "EndIsRequested";

            private const String _SynchronizedModeEndRequestStateChanged = "{0}-{1} : synchronized mode end request state change to \"{2}\".";

            /// <summary>
            /// Backing delegate for EndRequested; adding, removing and invoking all happen under
            /// lockObject.
            /// </summary>
            private SynchronizedModeEndRequestedDelegate endRequested;

            public event SynchronizedModeEndRequestedDelegate EndRequested
            {
                add { lock (lockObject) { this.endRequested += value; } }
                remove { lock (lockObject) { this.endRequested -= value; } }
            }

            public Boolean EndIsRequested
            {
                get
                {
                    Boolean endIsRequested = false;

                    lock (lockObject)
                    {
                        endIsRequested = this.endIsRequested;
                    }

                    return endIsRequested;
                }

                set
                {
                    lock (lockObject)
                    {
                        // Only a change of value takes effect, and only a change to true invokes
                        // the handlers, so setting true twice notifies once. Handlers run inside
                        // the lock, so a handler that waits on another thread reading this state
                        // would block both.
                        if (this.endIsRequested != value)
                        {
                            this.endIsRequested = value;

                            if ((this.endIsRequested == true) && (endRequested != null))
                            {
                                endRequested();
                            }
                        }

                        // Logged on every set, including one that left the value unchanged, after
                        // any handlers have returned.
                        if (SynchronizedModeDebugLogger != null && SynchronizedModeDebugLogger.IsInfoEnabled)
                        {
                            String strMessage = String.Format(CultureInfo.InvariantCulture, _SynchronizedModeEndRequestStateChanged, 
                                GetType().FullName, _FunctionNameEndIsRequested, this.endIsRequested);

                            SynchronizedModeDebugLogger.Info(strMessage);
                        }
                    }
                }
            }

            private Boolean endIsRequested = false;

            public void Reset()
            {
                // Goes through the property, so it logs but never raises EndRequested.
                EndIsRequested = false;
            }

            /// <summary>
            /// Instance field initializers run before any member can be called, so this is never
            /// null when locked, even though it is declared after its uses.
            /// </summary>
            private Object lockObject = new Object();

            // ----------------------------------------------------
            // Gestion des logs

            public log4net.ILog SynchronizedModeDebugLogger { get { return synchronizedModeDebugLogger; } set { synchronizedModeDebugLogger = value; } } 

            /// <summary>
            /// Null until the manager's constructor assigns it, which is why the setter's logging
            /// checks for null.
            /// </summary>
            private log4net.ILog synchronizedModeDebugLogger;
        }

        /// <summary>
        /// Carries references rather than copies, so each detector thread reaches the manager's
        /// live list and state without holding the manager itself.
        /// </summary>
        private class SynchronizedModeEndRequestDetectorData
        {
            public SynchronizedModeEndRequestState EndRequestState { get { return endRequestState; } set {endRequestState = value;} }
            public List<WaitHandle> StopHandles { get { return stopHandles; } set { stopHandles = value; } }
            private SynchronizedModeEndRequestState endRequestState;
            private List<WaitHandle> stopHandles;
        }

        /// <summary>
        /// Takes no arguments, so a handler learns only that the end was requested, not which
        /// handle caused it.
        /// </summary>
        public delegate void SynchronizedModeEndRequestedDelegate();
    }
}
