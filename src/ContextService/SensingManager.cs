/*
 * Keeps one shared Sensing session and turns its context listeners and providers on and off as
 * features change. StartSensing creates the session, applies the configured features, enables VoIP
 * sensing and starts a WMI watcher on lync.exe. Each later start or exit of that process resets
 * VoIP sensing or clears the in-call power setting. The away and near features share the proximity
 * provider, and display, lid and hinge sensing run while either of them is on. Private boolean
 * flags mirror what is registered, so enable and disable calls can repeat without adding twice,
 * and feature changes run under FeatureLock.
 */
using System.Management;
using System.Threading;

namespace ContextService
{
    using System;
    using com.intel.context;
    using global::ContextService.Listeners;
    using global::ContextService.WcfService;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using com.intel.context.item;
    using com.intel.context.providers;
    using com.intel.context.providers.power.request;
    using com.intel.context.providers.proximity;
    using com.intel.context.providers.voip;
    using global::ContextService.NoLockOnPresence;

    internal class SensingManager
    {
	    /// <summary>
	    /// The single instance, created on the first GetInstance call and returned by every later
	    /// call.
	    /// </summary>
	    private static SensingManager sensingManager;
        /// <summary>
        /// Null until StartSensing and again after StopSensing. The feature enable methods,
        /// UpdateExternalMonitorSensing and EnableActivitySensors do nothing while it is null, and
        /// the disable paths reach it through ?. calls.
        /// </summary>
        internal Sensing sensing;

        /// <summary>
        /// Receives VoIP, user-interaction and power-request readings, and also serves as the lock
        /// for switching the activity sensors.
        /// </summary>
        internal ActivityListener sensorListener = new ActivityListener();
        /// <summary>
        /// Created by StartLyncProcessWatcher and stopped and disposed by StopLyncProcessWatcher; a
        /// new watcher is built on each start.
        /// </summary>
        private ManagementEventWatcher lyncProcessWatcher;
        /// <summary>
        /// Changes only on creation and deletion events, so it stays false for a process that was
        /// already running when the watcher started.
        /// </summary>
        private bool lyncProcessRunning = false;

        /// <summary>
        /// Both VoIP flags record what this class asked for; they are not read back from Sensing or
        /// the helper.
        /// </summary>
        private bool voipProviderEnabled = false;
        private bool voipListenerEnabled = false;
        private Logger logger;

        /// <summary>
        /// Held while a feature is turned on or off and while the lock state machine moves.
        /// </summary>
        internal static readonly object FeatureLock = new object();
        /// <summary>
        /// Set by EnableAwayFeature; nothing in this class sets it back to false.
        /// </summary>
        internal bool setBrightnessActive = false;
        private bool awayFeatureEnabled = false;
        private bool nearFeatureEnabled = false;
        /// <summary>
        /// Makes UpdateExternalMonitorSensing register display, lid and hinge sensing once, even
        /// when both features want it.
        /// </summary>
        private bool externalMonitorSensingEnabled = false;
        /// <summary>
        /// Guards EnableHumanApproachProvider and DisableHumanApproachProvider so repeated calls
        /// neither enable twice nor disable twice.
        /// </summary>
        private bool humanApproachProviderEnabled = false;
        /// <summary>
        /// Set only when UpdateExternalMonitorSensing enables hinge sensing and cleared by
        /// DisableHingeProvider.
        /// </summary>
        private bool hingeProviderEnabled = false;
        private bool activitySensorsEnabled = false;
        /// <summary>
        /// These two record which sensors EnableActivitySensors actually turned on.
        /// DisableActivitySensors then removes exactly those, even if the settings change in
        /// between.
        /// </summary>
        private bool userInteractionEnabled = false;
        private bool powerRequestEnabled = false;
        /// <summary>
        /// Each listener is made once and reused, so every Remove call passes the same instance
        /// that the matching Add registered.
        /// </summary>
        private HumanPresenceListener humanPresenceListener = new HumanPresenceListener();
        private HumanApproachListener humanApproachListener = new HumanApproachListener();
        private BatteryListener batteryListener = new BatteryListener();
        private DisplayInfoListener displayInfoListener = new DisplayInfoListener();
        private LidListener lidListener = new LidListener();
        private HingeListener hingeListener = new HingeListener();

        /// <summary>
        /// Private so that callers go through GetInstance.
        /// </summary>
        private SensingManager()
        {
            this.logger = new Logger();
        }

        #region LyncProcessWatcher

        /// <summary>
        /// Builds a WMI watcher in the local CIMV2 namespace from the query that processManager
        /// makes for lync.exe with an interval of 5. Its EventArrived handler runs on a thread
        /// other than the one that called Start.
        /// </summary>
        private void StartLyncProcessWatcher()
        {
            int queryInterval = 5;
            string managementScope = @"\\.\root\CIMV2";

            this.lyncProcessWatcher = new ManagementEventWatcher(managementScope, ContextService.processManager.GetProcessQuery("lync.exe", queryInterval));
            this.lyncProcessWatcher.EventArrived += new EventArrivedEventHandler(LyncProcessChangedEvent);
            this.lyncProcessWatcher.Start();
            this.logger.Debug("Started Lync process watcher.");
        }

        /// <summary>
        /// Stop ends event delivery before Dispose releases the watcher; the next StartSensing
        /// creates a fresh one.
        /// </summary>
        private void StopLyncProcessWatcher()
        {
            this.lyncProcessWatcher.Stop();
            this.lyncProcessWatcher.Dispose();
        }
        #endregion

        #region Public Interface
        /// <summary>
        /// Lazily creates the instance on the first call.
        /// </summary>
        public static SensingManager GetInstance()
        {
            if (sensingManager == null)
            {
                sensingManager = new SensingManager();
            }
            return sensingManager;
        }

        /// <summary>
        /// Repeated calls do nothing while a session exists. Settings.ApplyFeatures runs after
        /// Sensing is created because the feature enable methods skip their work while sensing is
        /// null. The watcher starts last, after VoIP is enabled. Exceptions are logged and
        /// swallowed. Because sensing is assigned before the later steps, a throw in one of them
        /// leaves it set, and later calls then skip the whole block.
        /// </summary>
        internal void StartSensing()
        {
            try
            {
                if (this.sensing == null)
                {
                    this.logger.Debug("StartSensing");
                    this.sensing = new Sensing();
                    this.sensing.Start(null,false);
                    Settings.ApplyFeatures();
                    EnableVoipListenerAndProvider();
                    StartLyncProcessWatcher();
                }
            }
            catch (Exception e)
            {
                this.logger.Error("StartSensing failed.");
                this.logger.Debug(e.Message);
            }
        }
        
        /// <summary>
        /// Forwards the standby transition to NoLockOnPresenceController and keeps no state of its
        /// own.
        /// </summary>
        internal void OnExitingModernStandby()
        {
            this.logger.Debug("On exiting modern standby");
            NoLockOnPresenceController.GetInstance().OnExitingModernStandby();
        }

        internal void OnEnteringModernStandby()
        {
            this.logger.Debug("On entering modern standby");
            NoLockOnPresenceController.GetInstance().OnEnteringModernStandby();
        }
        #endregion

        #region Sensor APIs

        /// <summary>
        /// Sorts the WMI event by its class name. A creation event marks the process as running and
        /// resets VoIP sensing. A deletion event marks it stopped and writes 0 to the user-in-call
        /// setting. Other event classes are ignored, and any exception is only logged.
        /// </summary>
        private void LyncProcessChangedEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                string className = e.NewEvent.ClassPath.ClassName;
                if (className.CompareTo("__InstanceCreationEvent") == 0)
                {
                    this.lyncProcessRunning = true;

                    this.logger.Debug("Detected lync process start!");

                    // re-init everything when lync restarts
                    DisableVoipListenerAndProvider();
                    ContextService.processManager.StartHelper();
                    EnableVoipListenerAndProvider();
                }
                else if (className.CompareTo("__InstanceDeletionEvent") == 0)
                {
                    this.lyncProcessRunning = false;

                    this.logger.Debug("Detected lync process end!");

                    // clear VoIP call data after lync exits
                    PowerManagement.setOsFeatureSetting(PowerSettings.GUID_DTT_USER_IN_CALL, 0);
                }
            }
            catch (Exception ex)
            {
                this.logger.Debug(ex.Message);
            }
        }
        #endregion
        #region HSTI-VOIP

        /// <summary>
        /// Acts only when InImageReadyMode is true. Each half is checked separately: with the
        /// listener on and the provider off, only EnableVoipProvider runs.
        /// </summary>
        internal void EnableVoipListenerAndProvider()
        {
            if(InImageReadyMode())
            {
                if (!IsVoipListenerEnabled())
                {
                    logger.Debug("Enabling VOIP Listener");
                    AddVoipListener();
                }else{
                    logger.Debug("VOIP listener already enabled.");
                }

                if (!IsVoipProviderEnabled()) 
                {
                    logger.Debug("Enabling VOIP Provider");
                    EnableVoipProvider();
                } else {
                    logger.Debug("VOIP provider already enabled.");
                }
            } else {
                logger.Debug("In audit/OOBE mode, do not enable features");
            }
        }

        /// <summary>
        /// Outside image-ready mode nothing is removed, even when the listener or the provider is
        /// on.
        /// </summary>
        private void DisableVoipListenerAndProvider()
        {
            if(InImageReadyMode())
            {
                if (IsVoipListenerEnabled())
                {
                    this.logger.Debug("Disabling VOIP Listener");
                    RemoveVoipListener();
                }else{
                    logger.Debug("VOIP listener already disabled.");
                }

                if (IsVoipProviderEnabled())
                {
                    this.logger.Debug("Disabling VOIP Provider");
                    DisableVoipProvider();
                }else{
                    logger.Debug("VOIP provider already disabled.");
                }
            } else {
                logger.Debug("In audit/OOBE mode, do not enable features");
            }
        }

        /// <summary>
        /// The flag is set only after AddContextTypeListener returns, so a throw leaves it false
        /// and reaches the caller's catch. The method pauses for 100 ms before returning, and it
        /// always returns true.
        /// </summary>
        internal bool AddVoipListener()
        {
            this.sensing.AddContextTypeListener(ContextType.VOIP, this.sensorListener);
            this.logger.Debug("Sensor window added with : " + ContextType.VOIP);
            this.voipListenerEnabled = true;
            Thread.Sleep(100);
            return true;
        }

        /// <summary>
        /// Goes through the static instance's session, which is this object's own session because
        /// there is only one instance. The flag is cleared only if the removal succeeds; a failure
        /// is logged and the flag stays true.
        /// </summary>
        internal void RemoveVoipListener()
        {
            try
            {
                sensingManager.sensing.RemoveContextTypeListener(ContextType.VOIP, this.sensorListener);
                this.voipListenerEnabled = false;
            }
            catch (Exception e)
            {
                this.logger.Debug("Couldn't remove Voip listener! " + e.Message);
            }
        }

        /// <summary>
        /// Asks the helper process, through its callback handle, to start the VOIP provider with
        /// default VOIPOptions serialized to JSON by Newtonsoft. Without a handle it logs an error
        /// and leaves the flag false, so a later enable tries again.
        /// </summary>
        internal void EnableVoipProvider()
        {
            try
            {
                if (HelperSensing.CallbackHelperHandle != null)
                {
                    VOIPOptions opts = new VOIPOptions();
                    // use default options
                    HelperSensing.CallbackHelperHandle.StartProvider(ContextType.VOIP.Identifier, JsonConvert.SerializeObject(opts));

                    this.logger.Debug("Start VOIP sensing on Helper");
                    this.voipProviderEnabled = true;
                }
                else
                {
                    this.logger.Error("Error communicating to helper to start voip");
                }
            }
            catch (System.Exception e)
            {
                this.logger.Debug("VOIP provider failed: " + e.Message);
            }
        }

        /// <summary>
        /// Calls StopProvider only if this class started the provider, and skips it when the helper
        /// handle is null. The flag is cleared afterwards in every case, including after an
        /// exception.
        /// </summary>
        internal void DisableVoipProvider()
        {
            try
            {
                if (this.voipProviderEnabled)
                {
                    this.logger.Info("Disabling VOIP in Helper process");
                    HelperSensing.CallbackHelperHandle?.StopProvider(ContextType.VOIP.Identifier);
                    this.logger.Info("VOIP in Helper process Disabled Successfully");
                }
            }
            catch (Exception e)
            {
                this.logger.Error("Error stopping voip");
                this.logger.Debug(e.Message);
            }

            this.voipProviderEnabled = false;
        }

        /// <summary>
        /// VoIP, the away and near features and no-lock-on-presence are shut down while sensing
        /// still exists, so their remove and disable calls reach the live session. Only after that
        /// are the session stopped and set to null. The activity sensors are switched off inside
        /// DisableAwayFeature. Exceptions are logged and swallowed.
        /// </summary>
        internal void StopSensing()
        {
            try
            {
                if (this.sensing != null)
                {
                    DisableVoipListenerAndProvider();
                    DisableAwayFeature();
                    DisableNearFeature();
                    NoLockOnPresenceController.GetInstance().DisableNoLockOnPresence();

                    this.sensing.Stop();
                    this.sensing = null;

                    // tear down the Lync process watcher.
                    StopLyncProcessWatcher();

                    this.logger.Info("Context Sensing Stopped");
                }
            }
            catch (Exception e)
            {
                this.logger.Error("StopSensing failed");
                this.logger.Debug(e.Message);
            }
        }

        internal bool IsVoipListenerEnabled()
        {
            return this.voipListenerEnabled;
        }
        internal bool IsVoipProviderEnabled()
        {
            return this.voipProviderEnabled;
        }
        /// <summary>
        /// Reflects only the events seen since the watcher started.
        /// </summary>
        internal bool IsLyncProcessRunning()
        {
            return this.lyncProcessRunning;
        }
        #endregion
        #region Features

        internal bool IsAwayFeatureEnabled()
        {
            return this.awayFeatureEnabled;
        }

        internal bool IsNearFeatureEnabled()
        {
            return this.nearFeatureEnabled;
        }

        internal bool IsHumanApproachProviderEnabled()
        {
            return this.humanApproachProviderEnabled;
        }

        /// <summary>
        /// Walk-away lock: presence readings drive WalkAwayLock through HumanPresenceListener.
        /// </summary>
        internal void EnableAwayFeature()
        {
            // Has no effect if the feature is already on or no session exists. The proximity
            // provider is enabled here and also by EnableNearFeature.
            lock (FeatureLock)
            {
                if (!this.awayFeatureEnabled && this.sensing != null)
                {
                    this.sensing.AddContextTypeListener(ContextType.PROXIMITY, this.humanPresenceListener);
                    EnableProximityProvider(new ProximityOptions());
                    this.setBrightnessActive = true;
                    this.awayFeatureEnabled = true;
                    // Runs after the flag is set so it sees that the away feature is on.
                    UpdateExternalMonitorSensing();
                    this.logger.Info("Away feature enabled");
                }
            }
        }

        /// <summary>
        /// Also switches off the activity sensors and ends any dim or lock in progress through
        /// WalkAwayLock. The flag is cleared before UpdateExternalMonitorSensing, so display, lid
        /// and hinge sensing stop only if the near feature is also off.
        /// </summary>
        internal void DisableAwayFeature()
        {
            lock (FeatureLock)
            {
                if (this.awayFeatureEnabled)
                {
                    this.sensing?.RemoveContextTypeListener(ContextType.PROXIMITY, this.humanPresenceListener);
                    DisableProximityProvider();
                    DisableActivitySensors();
                    WalkAwayLock.GetInstance().TerminateDimAndLock();
                    this.awayFeatureEnabled = false;
                    UpdateExternalMonitorSensing();
                    this.logger.Info("Away feature disabled");
                }
            }
        }

        /// <summary>
        /// Wake on approach: approach readings and proximity wake events reach HumanApproachListener;
        /// the battery decides whether approach sensing runs.
        /// </summary>
        internal void EnableNearFeature()
        {
            // The same humanApproachListener is registered for both PROXIMITY and HUMAN_APPROACH,
            // and battery readings go to batteryListener. Like the away feature, this does nothing
            // when the feature is already on or no session exists.
            lock (FeatureLock)
            {
                if (!this.nearFeatureEnabled && this.sensing != null)
                {
                    this.sensing.AddContextTypeListener(ContextType.PROXIMITY, this.humanApproachListener);
                    EnableProximityProvider(new ProximityOptions());
                    this.sensing.AddContextTypeListener(ContextType.HUMAN_APPROACH, this.humanApproachListener);
                    EnableHumanApproachProvider();
                    this.sensing.AddContextTypeListener(ContextType.BATTERY, this.batteryListener);
                    this.sensing.EnableSensing(ContextType.BATTERY, new com.intel.context.providers.battery.BatteryOptions());
                    this.nearFeatureEnabled = true;
                    UpdateExternalMonitorSensing();
                    this.logger.Info("Near feature enabled");
                }
            }
        }

        /// <summary>
        /// Undoes EnableNearFeature in reverse order: battery first, then human approach, then
        /// proximity.
        /// </summary>
        internal void DisableNearFeature()
        {
            lock (FeatureLock)
            {
                if (this.nearFeatureEnabled)
                {
                    this.sensing?.RemoveContextTypeListener(ContextType.BATTERY, this.batteryListener);
                    this.sensing?.DisableSensing(ContextType.BATTERY);
                    this.sensing?.RemoveContextTypeListener(ContextType.HUMAN_APPROACH, this.humanApproachListener);
                    DisableHumanApproachProvider();
                    this.sensing?.RemoveContextTypeListener(ContextType.PROXIMITY, this.humanApproachListener);
                    DisableProximityProvider();
                    this.nearFeatureEnabled = false;
                    UpdateExternalMonitorSensing();
                    this.logger.Info("Near feature disabled");
                }
            }
        }

        /// <summary>
        /// Monitors, lid and hinge are watched while the away or the near feature is on.
        /// </summary>
        private void UpdateExternalMonitorSensing()
        {
            // Worked cases: with away and near both on, turning off away keeps wanted true and
            // changes nothing. Turning off near as well makes wanted false and removes all three
            // listeners. Every caller holds FeatureLock.
            bool wanted = this.awayFeatureEnabled || this.nearFeatureEnabled;
            if (wanted && !this.externalMonitorSensingEnabled && this.sensing != null)
            {
                this.sensing.AddContextTypeListener(ContextType.DISPLAY_INFORMATION, this.displayInfoListener);
                this.sensing.EnableSensing(ContextType.DISPLAY_INFORMATION, new ProviderOptions());
                this.sensing.AddContextTypeListener(ContextType.LID, this.lidListener);
                this.sensing.EnableSensing(ContextType.LID, null);
                this.sensing.AddContextTypeListener(ContextType.HINGE, this.hingeListener);
                this.sensing.EnableSensing(ContextType.HINGE, null);
                this.hingeProviderEnabled = true;
                this.externalMonitorSensingEnabled = true;
            }
            else if (!wanted && this.externalMonitorSensingEnabled)
            {
                this.sensing?.RemoveContextTypeListener(ContextType.DISPLAY_INFORMATION, this.displayInfoListener);
                this.sensing?.DisableSensing(ContextType.DISPLAY_INFORMATION);
                this.sensing?.RemoveContextTypeListener(ContextType.LID, this.lidListener);
                this.sensing?.DisableSensing(ContextType.LID);
                this.sensing?.RemoveContextTypeListener(ContextType.HINGE, this.hingeListener);
                // Hinge goes through DisableHingeProvider so that its flag is cleared; display and
                // lid are disabled directly.
                DisableHingeProvider();
                this.externalMonitorSensingEnabled = false;
            }
        }

        /// <summary>
        /// Does not check sensing; its callers do that before calling it.
        /// </summary>
        internal void EnableProximityProvider(ProximityOptions options)
        {
            this.sensing.EnableSensing(ContextType.PROXIMITY, options);
        }

        internal void DisableProximityProvider()
        {
            this.sensing?.DisableSensing(ContextType.PROXIMITY);
        }

        /// <summary>
        /// Idempotent through humanApproachProviderEnabled; calling it without a session throws.
        /// </summary>
        internal void EnableHumanApproachProvider()
        {
            if (!this.humanApproachProviderEnabled)
            {
                this.sensing.EnableSensing(ContextType.HUMAN_APPROACH, null);
                this.humanApproachProviderEnabled = true;
            }
        }

        internal void DisableHumanApproachProvider()
        {
            if (this.humanApproachProviderEnabled)
            {
                this.sensing?.DisableSensing(ContextType.HUMAN_APPROACH);
                this.humanApproachProviderEnabled = false;
            }
        }

        /// <summary>
        /// Idempotent through hingeProviderEnabled.
        /// </summary>
        internal void DisableHingeProvider()
        {
            if (this.hingeProviderEnabled)
            {
                this.sensing?.DisableSensing(ContextType.HINGE);
                this.hingeProviderEnabled = false;
            }
        }

        /// <summary>
        /// Sends the external monitor event held back until the lid mode was known.
        /// </summary>
        internal void DispatchDelayedExtMonitorEvent()
        {
            // Clears the held item before dispatching, so each held event is sent at most once.
            // The dispatch passes only the event type and context type, not the item, and it does
            // nothing when no item is held.
            if (SensorStatus.DelayedDisplayInformationItem != null)
            {
                SensorStatus.DelayedDisplayInformationItem = null;
                this.logger.Debug("Dispatching delayed external monitor event");
                Dispatcher.ServiceDispatcher.Dispatch(EventType.EVENT_EXTERNAL_MONITOR, Dispatcher.ServiceDispatcher.ContextType.DISPLAY_INFORMATION);
            }
        }

        /// <summary>
        /// User input and power requests, watched from the dim until the lock or the return, report
        /// to sensorListener.
        /// </summary>
        internal void EnableActivitySensors()
        {
            // Uses its own lock, separate from FeatureLock. When called through
            // DisableAwayFeature, that lock is taken inside FeatureLock. The settings are read
            // once here and copied into the two flags.
            lock (this.sensorListener)
            {
                if (!this.activitySensorsEnabled && this.sensing != null)
                {
                    LockFeatures lockFeatures = Settings.features.lockFeatures;
                    this.userInteractionEnabled = lockFeatures.UserInteraction;
                    this.powerRequestEnabled = lockFeatures.PowerRequest;
                    if (this.userInteractionEnabled)
                    {
                        this.sensing.AddContextTypeListener(ContextType.USER_INTERACTION, this.sensorListener);
                        this.sensing.EnableSensing(ContextType.USER_INTERACTION, new ProviderOptions());
                    }
                    if (this.powerRequestEnabled)
                    {
                        this.sensing.AddContextTypeListener(ContextType.POWER_REQUEST, this.sensorListener);
                        // Only the power-request categories named in the lock features settings
                        // are requested.
                        this.sensing.EnableSensing(ContextType.POWER_REQUEST, new PowerRequestOptions { Categories = lockFeatures.PowerRequestCategories });
                    }
                    this.activitySensorsEnabled = true;
                    this.logger.Debug("Activity sensors enabled");
                }
            }
        }

        /// <summary>
        /// Also forgets their last states, so a reading of an earlier away period counts no more.
        /// </summary>
        internal void DisableActivitySensors()
        {
            // Removes only what the last enable added, and does so even if sensing is already
            // null. The stored statuses are then deleted under the SensorStatus.sensorStatus lock.
            lock (this.sensorListener)
            {
                if (this.activitySensorsEnabled)
                {
                    if (this.userInteractionEnabled)
                    {
                        this.sensing?.RemoveContextTypeListener(ContextType.USER_INTERACTION, this.sensorListener);
                        this.sensing?.DisableSensing(ContextType.USER_INTERACTION);
                    }
                    if (this.powerRequestEnabled)
                    {
                        this.sensing?.RemoveContextTypeListener(ContextType.POWER_REQUEST, this.sensorListener);
                        this.sensing?.DisableSensing(ContextType.POWER_REQUEST);
                    }
                    lock (SensorStatus.sensorStatus)
                    {
                        SensorStatus.sensorStatus.Remove(ContextType.USER_INTERACTION);
                        SensorStatus.sensorStatus.Remove(ContextType.POWER_REQUEST);
                    }
                    this.activitySensorsEnabled = false;
                    this.logger.Debug("Activity sensors disabled");
                }
            }
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Reads the value on every call, and each VoIP enable or disable calls it.
        /// Registry.GetValue gives null for a missing key, and the supplied default here is also
        /// null, so a missing key or value gives false. The match is an exact, case-sensitive
        /// comparison with IMAGE_STATE_COMPLETE.
        /// </summary>
        internal bool InImageReadyMode()
        {
            // registry: HKLM\Software\Microsoft\Windows\CurrentVersion\Setup\State
            // Value name: ImageState
            // Value data: IMAGE_STATE_COMPLETE
            this.logger.Debug("Checking reg key");
            string imageComplete = "IMAGE_STATE_COMPLETE";
            string regKeyValue = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";
            string valueName = "ImageState";
            string imageStateValue = Registry.GetValue(regKeyValue, valueName, default(object))?.ToString();
            this.logger.Debug("Image state: " + imageStateValue);
            return (imageStateValue == imageComplete);
        }
        #endregion
    }
}
