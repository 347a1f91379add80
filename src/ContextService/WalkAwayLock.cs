/*
 * Runs the dim-then-lock sequence after a user walks away, as a singleton state machine held in
 * sysLockingState. ScheduleTimers leaves Active for DimInProgress, or goes straight to
 * LockInProgress when dimming is off, and starts a dim timer and a lock timer. When the system
 * later reads Away during DimInProgress, EvaluateLockAndSleep dims the screen and advances to
 * LockInProgress. When the lock timer fires, LockAndSleep locks only if still in LockInProgress,
 * and may switch the display off with a timer that resets the idle timeout. A return mid-sequence
 * restores brightness, clears the timers and enters WaitTime, after which proximity decides
 * between rescheduling and Active.
 */
using com.intel.context.commands;
using System;
using System.Threading;
using com.intel.context.commands.display;
using Microsoft.Win32;
using com.intel.context.item;
using System.Timers;
using com.intel.context.providers.away;
using com.intel.context.providers.device.backlight;
using ContextService.Listeners;
using System.Threading.Tasks;
using ContextService.Dispatcher;
using ContextService.WcfService;

namespace ContextService
{
    class WalkAwayLock
    {
        /// <summary>
        /// Lazily created single instance shared by SensorStatus and the timer callbacks.
        /// </summary>
        static WalkAwayLock walkAwayLock;
        private Logger logger;
        SensingManager sensingManager = SensingManager.GetInstance();
        /// <summary>
        /// Each of these three timers is null when nothing is pending. The schedule methods refuse
        /// to start a second one while one exists, and Reset disposes and nulls all three.
        /// </summary>
        System.Timers.Timer LockTimer;
        System.Timers.Timer DimTimer;
        System.Timers.Timer WaitTimer;
        /// <summary>
        /// Set before the fade command and cleared before the restore command, so DimScreen and
        /// RestoreBrightness each act once per dim.
        /// </summary>
        bool currentlyDimmed;
        /// <summary>
        /// Brightness index read just before dimming, and the target when brightness is restored.
        /// It stays 100 if no reading was ever taken.
        /// </summary>
        public uint currBrightness { get; set; } = 100;
        /// <summary>
        /// One timer instance reused for every display-off period. Only its handler subscription is
        /// added and removed.
        /// </summary>
        private System.Timers.Timer displayOffTimer = new System.Timers.Timer();
        /// <summary>
        /// Milliseconds between switching the display off and resetting the display idle timeout,
        /// which is 10 seconds.
        /// </summary>
        private int displayRestoreInterval = 10000;
        public enum LockingState
        {
            Active, DimInProgress, LockInProgress, LockAbort, Locked, WaitTime
        }
        /// <summary>
        /// Starts as Active, the first enum member. SensorStatus also writes this field directly.
        /// </summary>
        public LockingState sysLockingState;

        /// <summary>
        /// WalkAwayLock Constructor
        /// </summary>

        private WalkAwayLock()
        {
            logger = new Logger();
        }

        /// <summary>
        /// Singleton GetInstance
        /// </summary>
        public static WalkAwayLock GetInstance()
        {
            if (walkAwayLock == null)
            {
                walkAwayLock = new WalkAwayLock();
            }
            return walkAwayLock;
        }

        /// <summary>
        /// Adapts the callback-style GetItem into an awaitable task by handing the listener a
        /// TaskCompletionSource. The returned task completes only when that source is set.
        /// </summary>
        public Task<DeviceBacklightItem> GetBrightness()
        {
            var task = new TaskCompletionSource<DeviceBacklightItem>();
            sensingManager.sensing.GetItem(ContextType.DEVICE_BACKLIGHT, new BacklightListener(task), new DeviceBacklightOptions());
            return task.Task;
        }

        /// <summary>
        /// Dim screen
        /// </summary>
        internal async void DimScreen()
        {
            // When brightness control is inactive, nothing is dimmed and the dim timer is left as
            // it is.
            if (sensingManager.setBrightnessActive)
            {
                try
                {
                    if (!currentlyDimmed)
                    {
                        DeviceBacklightItem item = await GetBrightness();
                        // A return while the reading was awaited has aborted the dim.
                        if (sysLockingState != LockingState.DimInProgress && sysLockingState != LockingState.LockInProgress)
                        {
                            return;
                        }
                        // Saved so RestoreBrightness can return to the level the user had before
                        // the fade.
                        currBrightness = item.DeviceBacklight.DeviceDisplayBrightnessIndex;
                        logger.Info("Current Brightness before dimming: " + currBrightness);

                        // Now fade the display
                        currentlyDimmed = true;
                        // The setting is treated as a percentage of the current level. Example: 80
                        // at 30 gives 24, while 75 at 30 gives 22.5, which the cast truncates to
                        // 22.
                        uint targetBrightness = (uint)(currBrightness * (Settings.features.lockFeatures.NotPresentDimTarget / 100f));

                        // The fade length comes from DimmingInterval, so the dim is gradual.
                        SetBrightnessArguments setBrightnessArgs = new SetBrightnessArguments
                        {
                            Length = (uint)Settings.features.lockFeatures.DimmingInterval,
                            Target = targetBrightness
                        };

                        // Reading antecedent.Result rethrows if the command faulted, and the catch
                        // below logs that as a failed dim.
                        await sensingManager.sensing.SendCommand(CommandType.SetBrightness, setBrightnessArgs).ContinueWith((antecedent) => {
                            logger.Debug("Transition finished with " + ((SetBrightnessResult)antecedent.Result).cancellationReason);
                        });
                        logger.Info("Brightness dimmed to " + targetBrightness);
                    }
                    else
                    {
                        logger.Info("Brightness already dimmed. Skipping");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Dimming screen failed");
                    logger.Debug(ex.Message);
                }
                finally
                {
                    // Runs on every path, including the early return and failures, so no dim timer
                    // remains after a dim attempt.
                    if (DimTimer != null)
                    {
                        DimTimer.Dispose();
                        DimTimer = null;
                    }
                }

            }
            else
            {
                logger.Info("Dimming screen not enabled");
            }
        }

        /// <summary>
        /// Restore Brightness
        /// </summary>
        internal async void RestoreBrightness()
        {
            // Async void, so callers do not wait for the restore. Failures are caught here because
            // nothing outside could observe them.
            try
            {
                if (sensingManager.setBrightnessActive)
                {
                    if (currentlyDimmed)
                    {
                        // Cleared before the await, so a second call made while the command is
                        // pending logs and skips instead of restoring twice.
                        currentlyDimmed = false;

                        // A zero length restores at once, unlike the timed fade used for dimming.
                        SetBrightnessArguments setBrightnessArgs = new SetBrightnessArguments
                        {
                            Length = 0,
                            Target = currBrightness
                        };

                        await sensingManager.sensing.SendCommand(CommandType.SetBrightness, setBrightnessArgs);
                        logger.Info("Restored Brightness to: " + currBrightness);
                    }
                    else
                    {
                        logger.Info("Brightness already restored. Skipping");
                    }
                }

                else
                {
                    logger.Info("Dimming screen not enabled");
                }
            }
            catch (Exception)
            {
                logger.Error("Error restoring brightness");
            }

        }

        /// <summary>
        /// Master function to schedule timers for dim and lock
        /// </summary>
        internal void ScheduleTimers()
        {
            try
            {
                // With dimming enabled, ScheduleScreenDimming sets DimInProgress.
                if (Settings.features.lockFeatures.DimScreen)
                {
                    ScheduleScreenDimming();
                }
                else //Screen dimming is not enabled, so immediately go into lockInProgress
                {
                    // With dimming off there is no dim phase, so activity sensors are enabled
                    // right away, as DimTimerEvent would otherwise do.
                    sysLockingState = LockingState.LockInProgress;
                    sensingManager.EnableActivitySensors();
                }
                // The lock is scheduled in both branches, and its interval already includes the
                // pre-dim time.
                ScheduleLock();
            }
            catch (Exception ex)
            {
                logger.Error("Scheduling Timers failed");
                logger.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Master function to evaluate the scheduled locking
        /// </summary>
        /// <param name="systemActive"></param>
        internal void EvaluateLockAndSleep(PresenceState systemActive)
        {
            // Shares FeatureLock with LockTimerEvent, so an abort here and a firing lock timer
            // cannot interleave.
            lock (SensingManager.FeatureLock)
            {
                // check for negative to lock use cases
                if (systemActive == PresenceState.Present || !sensingManager.IsAwayFeatureEnabled())
                {
                    if (sysLockingState == LockingState.LockInProgress || sysLockingState == LockingState.DimInProgress)
                    {
                        // Aborting restores brightness and Reset moves the state to Active.
                        // ScheduleWaitTimer then sets WaitTime.
                        sysLockingState = LockingState.LockAbort;
                        logger.Debug("Terminate lock");
                        TerminateDimAndLock();
                        sensingManager.DisableActivitySensors();
                        ScheduleWaitTimer();
                    }
                    else if (sysLockingState == LockingState.Locked) // Handles going active when display is off
                    {
                        sensingManager.DisableActivitySensors();
                        OnDisplayTimerElapsed(null, null);
                        RestoreBrightness();
                        Reset();
                    }
                }
                else if (systemActive == PresenceState.Away && sysLockingState == LockingState.DimInProgress)
                {
                    // DimScreen runs up to its first await and returns, so LockInProgress is set
                    // before the brightness reading completes and DimScreen's state check passes.
                    // Later Away readings in LockInProgress change nothing here.
                    DimScreen();
                    sysLockingState = LockingState.LockInProgress;
                }
            }
        }

        /// <summary>
        /// Master function to schedule the dimming procedures by scheduling a timer (if needed) or dimming the screen right away
        /// </summary>
        private void ScheduleScreenDimming()
        {
            // A non-null DimTimer means a countdown is already running. A second request only logs
            // and leaves the state alone.
            if (DimTimer == null)
            {
                if(Settings.features.lockFeatures.PreDimInterval > 0) // Otherwise dim immediately
                {
                    sysLockingState = LockingState.DimInProgress;
                    // PreDimInterval is used directly as the timer interval in milliseconds.
                    DimTimer = new System.Timers.Timer(Settings.features.lockFeatures.PreDimInterval);
                    logger.Debug("Dim CountDown started: interval = " + DimTimer.Interval);
                    DimTimer.Elapsed += new ElapsedEventHandler(DimTimerEvent);
                    // One-shot timer, so the dim countdown fires once.
                    DimTimer.AutoReset = false;
                    DimTimer.Start();
                }
                else
                {
                    logger.Debug("PreDim Interval: " + Settings.features.lockFeatures.PreDimInterval + " Scheduling dimming immediately");
                    sysLockingState = LockingState.DimInProgress;
                    // A zero or negative interval runs the elapsed handler immediately on the
                    // calling thread.
                    DimTimerEvent(null, null);
                }
            }
            else
            {
                logger.Info("Failed to schedule Dimming timer");
            }
        }

        /// <summary>
        /// Master function to schedule the locking procedures by scheduling a timer (if needed) or locking right away 
        /// </summary>
        private void ScheduleLock()
        {
            try
            {
                if (LockTimer == null)
                {
                    if(Settings.features.lockFeatures.LockAfterDimInterval > 0) // Otherwise lock immediately
                    {
                        // Measured from scheduling, so the lock lands LockAfterDimInterval after
                        // the dim point. Example: PreDim 5000 and LockAfterDim 10000 give 15000
                        // ms.
                        LockTimer = new System.Timers.Timer(Settings.features.lockFeatures.LockAfterDimInterval + Settings.features.lockFeatures.PreDimInterval);
                        logger.Debug("LockDown started: interval = " + LockTimer.Interval);
                        LockTimer.Elapsed += new ElapsedEventHandler(LockTimerEvent);
                        LockTimer.AutoReset = false;
                        LockTimer.Start();
                    }
                    else
                    {
                        logger.Debug("LockAfterDimInterval Interval: " + Settings.features.lockFeatures.LockAfterDimInterval + " Scheduling locking immediately");
                        // Called directly, so the lock attempt runs now under FeatureLock, as a
                        // fired timer would.
                        LockTimerEvent(null,null);
                    }
                }
                else
                {
                    logger.Info("Failed to schedule locking timer");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Scheduling Lock Failed");
                logger.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Master function to schedule the wait after re-entry timer
        /// </summary>
        internal void ScheduleWaitTimer()
        {
            // Only one wait period runs at a time. While one is pending, the state is not changed.
            if (WaitTimer == null)
            {
                sysLockingState = LockingState.WaitTime;
                logger.Info("ScheduleWaitTimer");
                // WaitInterval is the re-entry wait in milliseconds before proximity is checked
                // again.
                WaitTimer = new System.Timers.Timer(Settings.features.lockFeatures.WaitInterval);
                WaitTimer.Elapsed += new ElapsedEventHandler(WaitTimerEvent);
                WaitTimer.AutoReset = false;
                WaitTimer.Start();
            }
        }

        /// <summary>
        /// Trigger lock/sleep event when timer is elapsed
        /// </summary>

        private void LockTimerEvent(Object sender, ElapsedEventArgs e)
        {
            logger.Info("Lock Time out. Start Locking! ");
            // Under the feature lock, so a return seen at the same time either aborts the lock
            // first or comes after it.
            lock (SensingManager.FeatureLock)
            {
                LockAndSleep();
            }
        }

        /// <summary>
        /// Trigger dim screen event when timer is elapsed
        /// </summary>
        private void DimTimerEvent(Object sender, ElapsedEventArgs e)
        {
            logger.Info("Dimming Time out. Start Dimming! ");
            // Does not dim by itself. The dim happens in EvaluateLockAndSleep once the system
            // reads Away while in DimInProgress.
            sensingManager.EnableActivitySensors();
            if (DimTimer != null)
            {
                DimTimer.Dispose();
                DimTimer = null;
            }

        }

        /// <summary>
        /// Trigger wait time event when timer is elapsed
        /// </summary>
        private void WaitTimerEvent(Object sender, ElapsedEventArgs e)
        {
            // Disposed first, so ScheduleWaitTimer can start a new wait later.
            if (WaitTimer != null)
            {
                logger.Info("Disposing WaitTimer");
                WaitTimer.Dispose();
                WaitTimer = null;
            }
            // The indexer throws if no proximity state has been stored yet.
            logger.Debug("Proximity is " + SensorStatus.sensorStatus[ContextType.PROXIMITY]);
            // Away starts a new dim and lock cycle, and Present returns to Active. Other stored
            // values change nothing here.
            if (SensorStatus.sensorStatus[ContextType.PROXIMITY] == PresenceState.Away)
            {
                logger.Debug("Proximity is false, scheduling new timers");
                ScheduleTimers();
            }else if(SensorStatus.sensorStatus[ContextType.PROXIMITY] == PresenceState.Present)
            {
                logger.Debug("Proximity is true, setting to active state");
                sysLockingState = LockingState.Active;
            }
        }

        /// <summary>
        /// Terminate dimLock
        /// </summary>
        internal void TerminateDimAndLock()
        {
            logger.Debug("TerminateLocking. sysLockingState:" + sysLockingState);
            logger.Debug("DimTimer: " + (DimTimer == null) + "LockTimer : " + (LockTimer == null));
            // While Locked, brightness is left to the Locked branch of EvaluateLockAndSleep. Reset
            // runs in every case and sets Active.
            if (sysLockingState != LockingState.Locked)
            {
                RestoreBrightness();
            }
            Reset();
        }



        /// <summary>
        /// Play the configured sound on lock
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public bool PlaySoundOnLock(string setting)
        {
            try
            {
                // A null setting throws here, and the catch returns false.
                setting = setting.ToLower();
                bool ret = false;
                string commandString = "urn:x-intel:context:command:soundplay:";
                logger.Info("sending command: " + commandString + setting);
                // "none" sends nothing and reports false.
                if (setting == "none")
                {
                    return ret;
                }
                else if (setting == "exclamation" || setting == "hand" || setting == "question" || setting == "asterisk" || setting == "beep")
                {
                    // Built-in sound names are appended to the command prefix. If the helper
                    // handle is null, the cast of the null result throws and the catch returns
                    // false.
                    ret = (bool)HelperSensing.CallbackHelperHandle?.SendCommand(commandString + setting);
                }
                else if (Settings.CheckWavFile(setting))
                {
                    // A file name accepted by CheckWavFile is prefixed with the media directory,
                    // so the command carries the full path.
                    String path = FeaturesReadOnly.MediaDirPath + setting;
                    ret = (bool)HelperSensing.CallbackHelperHandle?.SendCommand(commandString + path);
                }
                else
                {
                    logger.Info("playsound setting is invalid");
                    ret = false;
                }

                return ret;
            }
            catch (Exception ex)
            {
                logger.Error("Error in sending command urn: x - intel:context: command:soundplay: " + setting);
                logger.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lock/sleep action
        /// </summary>
        ///

        private void LockAndSleep()
        {
            try
            {
                if (sysLockingState == LockingState.LockInProgress) //lock could be aborted earlier
                {
                    logger.Info("Locking");
                    // Reset disposes all timers and sets Active. Locked is written right after,
                    // inside FeatureLock, so EvaluateLockAndSleep cannot act on the brief Active
                    // state.
                    Reset();
                    sysLockingState = LockingState.Locked;
                    PlaySoundOnLock(Settings.features.lockFeatures.PlaySoundOnLock);
                    // Reports the lock as an away event to the service dispatcher before the
                    // session is locked.
                    ServiceDispatcher.Dispatch(EventType.EVENT_WAL, ServiceDispatcher.ContextType.AWAY);

                    if (Settings.features.lockFeatures.DisplayOffAfterLock)
                    {
                        // After the display is off, the session is locked and the display timer
                        // later resets the idle timeout. Brightness stays dimmed until a return is
                        // seen in the Locked state.
                        if (PowerManagement.SwitchDisplayOff())
                        {
                            HelperSensing.CallbackHelperHandle?.DoUserStandbyOrLock(true);
                            logger.Debug("ShowLockScreen!!");
                            StartDisplayTimers();
                            logger.Info("Display off!!");
                        }
                        else
                        {
                            logger.Error("Error displaying off");
                            // If the display could not be switched off, the session is locked
                            // anyway and the display timeout is reset.
                            HelperSensing.CallbackHelperHandle?.DoUserStandbyOrLock(true);
                            OnDisplayTimerElapsed(null, null);
                        }
                    }
                    else
                    {
                        // Without display off, the locked screen is shown at the brightness saved
                        // before dimming.
                        HelperSensing.CallbackHelperHandle?.DoUserStandbyOrLock(true);
                        logger.Debug("Screen locked with no display off.");
                        RestoreBrightness();
                    }

                }
                else
                {
                    // Any other state, such as an aborted or still dimming run, restores
                    // brightness and resets to Active without locking.
                    TerminateDimAndLock();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Lock failed");
                logger.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Start timer to turn display back on after X milliseconds
        /// </summary>
        private void StartDisplayTimers()
        {
            try
            {
                // Guards against adding a second Elapsed handler. OnDisplayTimerElapsed removes
                // the handler, so each start pairs one add with one removal.
                if (!displayOffTimer.Enabled)
                {
                    logger.Info("Starting display timers");
                    this.displayOffTimer.Interval = displayRestoreInterval;
                    this.displayOffTimer.Elapsed += new ElapsedEventHandler(OnDisplayTimerElapsed);
                    this.displayOffTimer.AutoReset = false;
                    this.displayOffTimer.Enabled = true;
                    this.displayOffTimer.Start();
                }
            }
            catch (Exception)
            {
                logger.Error("Error starting display timers");
                // If the timer cannot start, the idle timeout is reset immediately instead.
                OnDisplayTimerElapsed(null, null); //Restore anyway
            }
        }

        /// <summary>
        /// Trigger display to come back on after timer is elapsed
        /// </summary>
        private void OnDisplayTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            logger.Debug("Display timer elapsed");
            // Also called directly with null arguments. The idle timeout is reset first, outside
            // the try, so a failure while stopping the timer cannot skip it.
            PowerManagement.ResetDisplayIdleTimeout();
            try
            {
                logger.Debug("Stopping timer");
                // A new delegate for the same method and target compares equal, so this removes
                // the subscription added in StartDisplayTimers. With none present, it does
                // nothing.
                this.displayOffTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.OnDisplayTimerElapsed);
                this.displayOffTimer.Enabled = false;
                this.displayOffTimer.Stop();
            }
            catch (Exception)
            {
                logger.Error("Error stopping the display timer");
            }
        }

        /// <summary>
        /// Reset all timers
        /// </summary>
        internal void Reset()
        {
            try
            {
                logger.Debug("Re-setting WAL states");
                // Reset sets Active and clears all three sequence timers. It leaves brightness and
                // the display timer untouched.
                sysLockingState = LockingState.Active;

                if (LockTimer != null)
                {
                    LockTimer.Dispose();
                    LockTimer = null;
                }

                if (DimTimer != null)
                {
                    DimTimer.Dispose();
                    DimTimer = null;
                }
                if (WaitTimer != null)
                {
                    WaitTimer.Dispose();
                    WaitTimer = null;
                }
            }
            catch (Exception)
            {
                logger.Error("Error resetting timers");
            }
        }
    }
}
