/*
 * Keeps the latest presence state for each sensor context type and feeds it into the walk-away
 * lock state machine. Each incoming item is turned into a PresenceState by an evaluator class
 * picked from the item's context type short name, and the result is stored in the shared
 * sensorStatus dictionary. CheckPresenceStatus reacts to proximity changes. A return aborts any
 * dim or lock and starts the wait timer. A departure seen in the Active state schedules the dim
 * and lock timers. CheckSensorStatus instead folds every stored state into one system state and
 * hands it to WalkAwayLock.EvaluateLockAndSleep. Both skip the locking path when an external
 * monitor is connected, the external monitor feature is on, and locking with it is not enabled.
 */
using com.intel.context;
using com.intel.context.item;
using com.intel.context.providers.away;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ContextService
{
    class SensorStatus
    {
        /// <summary>
        /// Shared sensing manager, used to switch activity sensors off when a return is detected.
        /// </summary>
        static SensingManager sensingManager = SensingManager.GetInstance();
        /// <summary>
        /// Latest evaluated state per context type. Each update overwrites the entry for its type,
        /// so there is at most one entry per type. Access here is guarded by locking the dictionary
        /// itself. WalkAwayLock.WaitTimerEvent also reads the proximity entry from it.
        /// </summary>
        internal static Dictionary<ContextType, PresenceState> sensorStatus = new Dictionary<ContextType, PresenceState>();
        private static SensorStatus sensorStatusObj;
        /// <summary>
        /// Serializes CheckSensorStatus callers so only one evaluation reaches EvaluateLockAndSleep
        /// at a time.
        /// </summary>
        private static readonly object lockerForWAL = new object();
        /// <summary>
        /// Starts as Present, so only a real Away-to-Present change counts as a return, and a first
        /// Present reading does not.
        /// </summary>
        private static PresenceState previousHumanPresenceState = PresenceState.Present;
        /// <summary>
        /// Combined with the lock feature settings to decide whether a departure may start locking,
        /// and read by ExternalMonitorWakeEnabled.
        /// </summary>
        internal static bool externalMonitorConnected = false;
        internal static bool LidModeIsValid = false;
        internal static bool IsInAwayErrorState { get; set; } = false;
        internal static bool IsInNearErrorState { get; set; } = false;
        internal static Item DelayedDisplayInformationItem = null;
        internal static Logger logger = new Logger();
        /// <summary>
        /// Constructor
        /// </summary>
        private SensorStatus()
        {
        }

        /// <summary>
        /// GetInstance
        /// </summary>
        /// <returns></returns>
        public static SensorStatus GetInstance()
        {
            // The instance carries no state, because every field and method here is static.
            if (sensorStatusObj == null)
            {
                sensorStatusObj = new SensorStatus();
            }
            return sensorStatusObj;
        }
        /// <summary>
        /// Monitor sensors for events
        /// </summary>
        /// <param name="item"></param>
        internal static void CheckPresenceStatus(Item item)
        {
            try
            {
                // The item is always judged with the proximity evaluator here, whatever its
                // context type.
                Evaluators.ProximityEvaluator evaluator = new Evaluators.ProximityEvaluator();
                PresenceState presenceState = evaluator.EvaluatePresenceState(item);
                WalkAwayLock walkawaylock = WalkAwayLock.GetInstance();
                // Stores the type-specific evaluation first, so the dictionary is current before
                // any locking decision below.
                UpdateSensorStatus(item);
                logger.Debug("sysLockingState = " + walkawaylock.sysLockingState);
                if (presenceState == PresenceState.Present && previousHumanPresenceState == PresenceState.Away)
                {
                    logger.Debug("HuP change from False to True, system status: " + walkawaylock.sysLockingState);
                    if (walkawaylock.sysLockingState == WalkAwayLock.LockingState.LockInProgress ||
                        walkawaylock.sysLockingState == WalkAwayLock.LockingState.DimInProgress)
                    {
                        // Marks the run as aborted, so a dim still awaiting its brightness reading
                        // or a lock timer firing sees that it is no longer in progress. The calls
                        // below then move the state on to Active and finally WaitTime.
                        walkawaylock.sysLockingState = WalkAwayLock.LockingState.LockAbort;
                    }
                    // In WaitTime a wait timer is already running. Skipping here avoids
                    // TerminateDimAndLock disposing it and a new wait period starting.
                    if (walkawaylock.sysLockingState != WalkAwayLock.LockingState.WaitTime)
                    {
                        // Order matters: TerminateDimAndLock restores brightness and Reset
                        // disposes all timers, including WaitTimer. That lets ScheduleWaitTimer
                        // find no timer and start a fresh wait.
                        sensingManager.DisableActivitySensors();
                        walkawaylock.TerminateDimAndLock();
                        walkawaylock.ScheduleWaitTimer();
                    }
                }
                else if (presenceState == PresenceState.Away && walkawaylock.sysLockingState == WalkAwayLock.LockingState.Active)
                {
                    // Timers are only scheduled from Active. A departure during WaitTime is
                    // handled later by WaitTimerEvent, which checks proximity itself.
                    logger.Debug("(CheckPresenceStatus)External Monitor status: Feature enabled = " + Settings.features.lockFeatures.ExternalMonitor + " ExM connected : " + externalMonitorConnected + " EnableWithExtMonitor : " + Settings.features.lockFeatures.EnableLockWithExternalMonitor);
                    // Example: monitor connected, ExternalMonitor on and
                    // EnableLockWithExternalMonitor off makes every clause false, so no timers
                    // start. With the monitor disconnected, the first clause alone allows locking.
                    if ((!externalMonitorConnected) || (!Settings.features.lockFeatures.ExternalMonitor) || (Settings.features.lockFeatures.ExternalMonitor && Settings.features.lockFeatures.EnableLockWithExternalMonitor))
                    {
                        logger.Info("Timers enabled");
                        logger.Debug("Human Presence - False. Scheduling timers");
                        walkawaylock.ScheduleTimers();
                    }
                }
                // If an exception is thrown earlier, this is skipped, so the previous state keeps
                // its old value.
                if (presenceState != previousHumanPresenceState)
                {
                    previousHumanPresenceState = presenceState;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the time since process start is appended to
                // the debug message.
                logger.Error("Exception on checking presence");
                logger.Debug(item.ContextTypeString + " : " + ex.Message + DateTime.Now.Subtract(Process.GetCurrentProcess().StartTime));
            }
        }
        /// <summary>
        /// Check the sensor status
        /// </summary>
        /// <param name="item"></param>
        internal static void CheckSensorStatus(Item item)
        {
            UpdateSensorStatus(item);

            // The external monitor test and the evaluation run under lockerForWAL, so concurrent
            // sensor items are evaluated one after another.
            lock (lockerForWAL)
            {
                if ((!externalMonitorConnected) || (!Settings.features.lockFeatures.ExternalMonitor) || (Settings.features.lockFeatures.ExternalMonitor && Settings.features.lockFeatures.EnableLockWithExternalMonitor))
                {
                    logger.Debug("(CheckSensorStatus) External Monitor status: Feature enabled = " + Settings.features.lockFeatures.ExternalMonitor + " ExM connected : " + externalMonitorConnected + " EnableWithExtMonitor : " + Settings.features.lockFeatures.EnableLockWithExternalMonitor);
                    WalkAwayLock walkawaylock = WalkAwayLock.GetInstance();

                    // EvaluateSystemActive reduces the whole dictionary to one state, so any
                    // sensor reporting Present or activity can stop a pending lock.
                    walkawaylock.EvaluateLockAndSleep(EvaluateSystemActive());
                }
            }
        }

        /// <summary>
        /// update the sensor status dictionary
        /// </summary>
        /// <param name="item"></param>
        internal static void UpdateSensorStatus(Item item)
        {
            try
            {
                lock (sensorStatus)
                {
                    // Builds the evaluator type name from the short name. A short name X gives
                    // ContextService.Evaluators.XEvaluator. Passing true makes Type.GetType throw
                    // for an unknown name, and the catch below then leaves the dictionary
                    // unchanged.
                    object evaluatorObject = Activator.CreateInstance(Type.GetType(string.Format("{0}.{1}", "ContextService.Evaluators", item.ContextType.ShortName + "Evaluator"), true));
                    // A class that does not implement IEvaluator makes this cast throw, which is
                    // also caught below.
                    Evaluators.IEvaluator iEvaluator = (Evaluators.IEvaluator)evaluatorObject;
                    PresenceState presenceState = iEvaluator.EvaluatePresenceState(item);
                    logger.Debug("Eval " + item.ContextTypeString + " as : " + presenceState);
                    // The indexer adds a new entry or overwrites the old state for this context
                    // type.
                    sensorStatus[item.ContextType] = presenceState;
                }

            }
            catch (Exception ex)
            {
                SensorStatus.logger.Error("Exception on updating sensor status");
                SensorStatus.logger.Debug(item.ContextTypeString + " : " + ex.Message + DateTime.Now.Subtract(Process.GetCurrentProcess().StartTime));
            }
        }

        /// <summary>
        /// Returns true when no external monitor is connected. Otherwise it returns the
        /// EnableWakeWithExternalMonitor setting.
        /// </summary>
        internal static bool ExternalMonitorWakeEnabled()
        {
            if (externalMonitorConnected)
            {
                if (Settings.features.wakeFeatures.EnableWakeWithExternalMonitor)
                    return true;
                else
                    return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Evaluate if system is active
        /// </summary>
        /// <returns></returns>
        internal static PresenceState EvaluateSystemActive()
        {
            // Priority: the first Activity or NearPresent entry found wins, then any Present, and
            // otherwise Away. An empty dictionary yields Away. Example: {A: Away, B: Present}
            // gives Present. When both Activity and NearPresent are stored, enumeration order
            // decides which one is returned.
            lock (sensorStatus)
            {
                bool humanPresent = false;
                foreach (KeyValuePair<ContextType, PresenceState> presence in sensorStatus.ToList())
                {
                    logger.Debug("sensorStatus[" + presence.Key.Identifier + "] = " + presence.Value);

                    if (presence.Value == PresenceState.Activity || presence.Value == PresenceState.NearPresent)
                    {
                        logger.Debug("System Active = " + presence.Value);
                        return presence.Value;
                    }
                    if (presence.Value == PresenceState.Present)
                    {
                        humanPresent = true;
                    }
                }
                if (humanPresent)
                {
                    logger.Debug("System Active");
                    return PresenceState.Present;
                }
                logger.Debug("System Inactive");
                return PresenceState.Away;
            }
        }

    }

}
