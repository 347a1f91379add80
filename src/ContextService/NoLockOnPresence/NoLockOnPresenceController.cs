/*
 * Runs the no-lock-on-presence feature as a process-wide singleton. While the feature is on, a
 * human presence sensor and a battery provider feed NoLPListener, which calls back into
 * SendCommand to have the helper create a display power request when a user is present and clear
 * it when they leave. featureLock serialises turning the feature and its providers on and off,
 * while powerRequestLock guards the created flag and handle of the single request held at a time.
 * Entering modern standby drops presence sensing and the request, and exiting restores sensing if
 * the feature is still on.
 */
using ContextSDKClassic.context.commands.powerrequest.clear;
using ContextSDKClassic.context.commands.powerrequest.create;
using ContextService.Listeners;
using ContextService.WcfService;
using com.intel.context;
using com.intel.context.commands;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.providers;
using com.intel.context.providers.battery;
using com.intel.context.providers.proximity;
using Newtonsoft.Json;
using System;
using Windows7.Sensors;
using ContextService.Dispatcher;


namespace ContextService.NoLockOnPresence
{
    public class NoLockOnPresenceController
    {
        /// <summary>
        /// Guards featureEnabled and the provider flags; Monitor locks are re-entrant, so
        /// EnableHumanPresence can take this lock again while EnableNoLockOnPresence already holds
        /// it.
        /// </summary>
        private readonly object featureLock = new object();

        /// <summary>
        /// Created lazily by GetInstance under instanceLock, so only one instance is ever built.
        /// </summary>
        private static NoLockOnPresenceController noLockOnPresenceController = null;
        private static readonly object instanceLock = new object();
        internal bool featureEnabled = false;
        private Logger logger;
        /// <summary>
        /// True while the proximity listener and provider are registered for this feature.
        /// </summary>
        private bool nlopPresenceEnabled;
        private bool batteryEnabled;
        private NoLPListener featureListener;
        /// <summary>
        /// Set before the create command is sent and reset on any failure, so it marks a request
        /// that is held or being created.
        /// </summary>
        private bool powerRequestCreated;
        private object powerRequestLock;
        private IntPtr powerRequestHandle;
        /// <summary>
        /// Sentinel meaning no handle is held; the clear path doesn't run while the stored handle
        /// equals it.
        /// </summary>
        private IntPtr INVALID_HANDLE_VALUE;
        private Sensing sensing;
        private SensingManager sensingManager;

        private NoLockOnPresenceController()
        {
            logger = new Logger();            
            // The listener gets this instance so its readings and errors come back here.
            featureListener = new NoLPListener(this);
            INVALID_HANDLE_VALUE = new IntPtr(-1);
            powerRequestLock = new object();
            sensingManager = SensingManager.GetInstance();
            sensing = SensingManager.GetInstance().sensing;
        }

        public static NoLockOnPresenceController GetInstance()
        {
            lock (instanceLock)
            {
                if (noLockOnPresenceController == null)
                {
                    noLockOnPresenceController = new NoLockOnPresenceController();
                }
            }
            return noLockOnPresenceController;
        }

        /// <summary>
        /// Returns true if the feature is on afterwards, including when it was already on. Returns
        /// false if the sensor reported an away error state, presence sensing could not be enabled
        /// or an exception was thrown.
        /// </summary>
        internal Boolean EnableNoLockOnPresence()
        {
            try
            {
                lock (featureLock)
                {
                    if (!featureEnabled)
                    {
                        featureEnabled = true;

                        // Human presence starts before the battery provider, and both check
                        // featureEnabled, which is why the flag is set just above.
                        EnableHumanPresence();
                        EnableBatteryProvider();

                        // The sensor error flag and the presence provider are checked after the
                        // providers start, so a failure during enabling turns the feature back off.
                        if (SensorStatus.IsInAwayErrorState || !nlopPresenceEnabled)
                        {
                            logger.Info("NLOP enabling failed!");
                            DisableBatteryProvider();
                            DisableHumanPresence();
                            featureEnabled = false;
                            // Both providers are removed before the flag drops back to false,
                            // undoing the partial start.
                            return false;
                        }

                        logger.Info("NLOP enabled");
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Error("Error starting feature: no lock on presence");
                logger.Debug("Error starting feature: no lock on presence" + e.Message);
                featureEnabled = false;
                return false;
            }
        }

        /// <summary>
        /// featureEnabled survives modern standby because OnEnteringModernStandby only drops
        /// presence sensing and the request, so this restores sensing for a feature that is still
        /// on.
        /// </summary>
        internal void OnExitingModernStandby()
        {
            logger.Debug("On exiting modern standby");
            if (featureEnabled)
            {
                logger.Debug("Re-enabling Human Presence for NLOP");
                EnableHumanPresence();
            }
        }

        internal void OnEnteringModernStandby()
        {
            logger.Debug("On entering modern standby");
            if (featureEnabled)
            {
                logger.Debug("Disabling Human Presence for NLOP");
                DisableHumanPresence();
                // Clearing here releases the display request for the standby period; SendCommand
                // also refuses to create one while in modern standby.
                SendCommand(CommandType.ClearPowerRequest);
            }
        }

        internal Boolean DisableNoLockOnPresence()
        {
            try
            {
                lock (featureLock)
                {
                    if (featureEnabled)
                    {
                        // Providers are removed before the clear so the listener stops receiving
                        // readings that could create a new request afterwards.
                        featureEnabled = false;

                        DisableBatteryProvider();
                        DisableHumanPresence();

                        // Commands on the helper are disabled only after a successful clear; when
                        // nothing was held or the clear failed, SendCommand returns false and they
                        // stay enabled.
                        if (SendCommand(CommandType.ClearPowerRequest))
                        {
                            DisableCommands();
                        }
                    }
                    logger.Info("No Lock On Presense disabled");
                    // Returns true also when the feature was already off.
                    return true;
                }
            }
            catch (Exception e)
            {
                featureEnabled = false;
                logger.Error("Error stopping feature: no lock on presence");
                logger.Debug("Error stopping feature: no lock on presence" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Forgets the held request without sending a clear, so the next presence reading creates a
        /// new one; the stored handle is kept.
        /// </summary>
        internal void ResetPowerRequestState()
        {
            if (featureEnabled)
            {
                logger.Debug("Resetting power request state");
                powerRequestCreated = false;
            }
        }

        /// <summary>
        /// Both commands are disabled inside one try, so an exception on the first skips the
        /// second; with no helper handle neither call runs.
        /// </summary>
        private void DisableCommands()
        {
            try
            {
                logger.Debug("Disabling commands");
                HelperSensing.CallbackHelperHandle?.DisableCommand(CommandType.CreatePowerRequest.Identifier);
                HelperSensing.CallbackHelperHandle?.DisableCommand(CommandType.ClearPowerRequest.Identifier);
            }
            catch (Exception e)
            {
                logger.Error("Error disabling commands on helper");
                logger.Debug("Error disabling commands on helper " + e.Message);
            }
        }

        internal void EnableHumanPresence()
        {
            try
            {
                lock (featureLock)
                {
                    // Runs only when the feature is on and presence isn't yet registered;
                    // otherwise it just logs.
                    if (!nlopPresenceEnabled && featureEnabled)
                    {
                        logger.Info("NLOP enabling Human Presence");

                        ProximityOptions proximityOptions = new ProximityOptions();
                        proximityOptions.SensorGUID = "D3557FC2C9FF403FBC155D1A6A06CE32";
                        proximityOptions.SensorType = SensorTypes.HumanProximity;
                        proximityOptions.ReportInterval = 1000;
                        proximityOptions.SetSensitivity(SensorPropertyKeys.SENSOR_DATA_TYPE_HUMAN_PRESENCE, 1);

                        // If enabling the provider throws, nlopPresenceEnabled stays false and the
                        // catch below removes this listener again.
                        sensing.AddContextTypeListener(ContextType.PROXIMITY, featureListener);
                        sensingManager.EnableProximityProvider(proximityOptions);
                        nlopPresenceEnabled = true;
                    }
                    else
                    {
                        logger.Debug("NLOP Human Presence already enabled");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Enable NLOP human presence error");
                logger.Debug(e.Message);
                // No presence listener is left behind when the provider could not be enabled.
                sensing?.RemoveContextTypeListener(ContextType.PROXIMITY, featureListener);
            }
        }

        internal void EnableBatteryProvider()
        {
            try
            {
                // Only the first call with the feature on registers and enables the battery
                // provider. Later calls, or calls with the feature off, request one battery
                // reading through GetItem instead, and the same listener receives it.
                if (!batteryEnabled && featureEnabled)
                {
                    var batteryOptions = new BatteryOptions();
                    sensing.AddContextTypeListener(ContextType.BATTERY, featureListener);
                    sensing.EnableSensing(ContextType.BATTERY, batteryOptions);
                    logger.Debug("NLOP Battery Enabled");
                    batteryEnabled = true;
                }
                else
                {
                    sensing.GetItem(ContextType.BATTERY, featureListener, new BatteryOptions());
                    logger.Debug("NLOP battery already enabled");
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception on Enable Battery Provider.");
                logger.Debug(e.Message);
                // Resetting the flag lets the next call try the full registration again.
                batteryEnabled = false;
            }
        }

        /// <summary>
        /// Unlike the enable path this takes no lock; the flag alone stops a second removal.
        /// </summary>
        internal void DisableHumanPresence()
        {
            if (nlopPresenceEnabled)
            {
                sensing.RemoveContextTypeListener(ContextType.PROXIMITY, featureListener);
                sensingManager.DisableProximityProvider(); 
                nlopPresenceEnabled = false;
            }
        }

        private void DisableBatteryProvider()
        {
            try
            {
                if (batteryEnabled)
                {
                    sensing.RemoveContextTypeListener(ContextType.BATTERY, featureListener);
                    sensing.DisableSensing(ContextType.BATTERY);
                    logger.Debug("NLOP Battery Disabled for NLoP");
                    batteryEnabled = false;
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception on disabling battery");
                logger.Debug(e.Message);
                // Even on failure the provider counts as off, so a later EnableBatteryProvider
                // registers it again.
                batteryEnabled = false;
            }
        }

        /// <summary>
        /// Returns true only when the helper reports the requested command completed. An already
        /// held request, no held request to clear, modern standby or any other command type all
        /// return false.
        /// </summary>
        internal Boolean SendCommand(CommandType commandType)
        {
            if (commandType.Equals(CommandType.CreatePowerRequest))
            {
                if (ContextService.InModernStandby())
                {
                    return false;
                }

                // The flag is checked inside the lock, so of two presence readings arriving
                // together only one gets past it.
                lock (powerRequestLock)
                {
                    if (!powerRequestCreated)
                    {
                        try
                        {
                            // Set before sending, so presence readings waiting on the lock see a
                            // request in flight; every failure path below resets it so the next
                            // presence reading retries.
                            powerRequestCreated = true;

                            logger.Info("Creating a power request");

                            var createPowerRequestOptions = new CreatePowerRequestOptions();

                            // The command is enabled on the helper with serialized options before
                            // each send. With no helper handle both calls are skipped and
                            // executionResult stays null, which is handled as a failure.
                            HelperSensing.CallbackHelperHandle?.EnableCommand(CommandType.CreatePowerRequest.Identifier, JsonConvert.SerializeObject(createPowerRequestOptions));
                            var executionResult = HelperSensing.CallbackHelperHandle?.SendCommand(CommandType.CreatePowerRequest.Identifier,
                                JsonConvert.SerializeObject(new CreatePowerRequestArguments
                                {
                                    CreateRequestReason = "User Presence Detected",
                                    PowerRequestType = CreatePowerRequestType.DISPLAY
                                }));

                            logger.Debug("Command - create Power Request sent to helper");

                            if (executionResult != null)
                            {
                                // The helper's reply is JSON text, deserialized to read the
                                // completed flag and the request handle, which is stored for the
                                // later clear.
                                var createPowerRequestResult = JsonConvert.DeserializeObject<CreatePowerRequestResult>(executionResult.ToString());

                                if (createPowerRequestResult != null && createPowerRequestResult.completed)
                                {
                                    powerRequestHandle = createPowerRequestResult.powerRequestHandle;
                                    logger.Info("Display power request created successfully");
                                    return createPowerRequestResult.completed;
                                }
                                else
                                {
                                    Error err = new Error();
                                    err.ErrorType = ErrorType.EnableError;
                                    err.Description = "Enable no lock on presence error: creating power request";
                                    // A failed create is reported to clients as an enable error
                                    // for the feature, and resetting the flag lets the next
                                    // presence reading try again.
                                    ServiceDispatcher.Dispatch(err, FeatureType.NOLOCKONPRESENCE);
                                    logger.Error(err.Description);
                                    powerRequestCreated = false;
                                    return false;
                                }
                            }
                            else
                            {
                                Error err = new Error();
                                err.ErrorType = ErrorType.EnableError;
                                err.Description = "Enable no lock on presence error: creating power request";
                                ServiceDispatcher.Dispatch(err, FeatureType.NOLOCKONPRESENCE);
                                logger.Error(err.Description);
                                powerRequestCreated = false;
                                return false;
                            }

                        }
                        catch (Exception e)
                        {
                            powerRequestCreated = false;
                            logger.Error("Error sending command - create power request");
                            logger.Debug("Error sending command - create power request " + e.Message);
                            return false;
                        }
                    }
                }
            }
            else if (commandType.Equals(CommandType.ClearPowerRequest))
            {
                lock (powerRequestLock)
                {
                    // Clearing needs both a request marked created and a stored handle other than
                    // the sentinel; otherwise nothing is sent and false is returned.
                    if (powerRequestCreated && powerRequestHandle != INVALID_HANDLE_VALUE)
                    {
                        try
                        {
                            logger.Debug("User not present. Clearing power request");
                            logger.Info("Clearing power request");

                            var clearPowerRequestOptions = new ClearPowerRequestOptions();

                            HelperSensing.CallbackHelperHandle?.EnableCommand(CommandType.ClearPowerRequest.Identifier, JsonConvert.SerializeObject(clearPowerRequestOptions));
                            // The handle from the create reply is passed back so the helper clears
                            // that specific request.
                            var executionResult = HelperSensing.CallbackHelperHandle?.SendCommand(CommandType.ClearPowerRequest.Identifier,
                                JsonConvert.SerializeObject(new ClearPowerRequestArguments
                                {
                                    PowerRequestHandle = powerRequestHandle,
                                    PowerRequestType = ClearPowerRequestType.DISPLAY
                                }));

                            logger.Debug("Command - clear Power Request sent to helper");

                            if (executionResult != null)
                            {
                                var clearPowerRequestResult = JsonConvert.DeserializeObject<ClearPowerRequestResult>(executionResult?.ToString());
                                // A result that is null but not missing counts as a failed clear.
                                if (clearPowerRequestResult == null || !clearPowerRequestResult.completed)
                                {
                                    Error err = new Error();
                                    err.ErrorType = ErrorType.DisableError;
                                    err.Description ="Disable no lock on presence error: clearing power request";
                                    ServiceDispatcher.Dispatch(err, FeatureType.NOLOCKONPRESENCE);
                                    logger.Error(err.Description);
                                    // On a failed clear the created flag and handle stay set, so a
                                    // later clear can try again.
                                    return false;
                                }
                                else
                                {
                                    powerRequestCreated = false;
                                    // Restoring the sentinel makes further clears no-ops until a
                                    // new request is created.
                                    powerRequestHandle = INVALID_HANDLE_VALUE;
                                    logger.Info("Power request cleared");
                                    return clearPowerRequestResult.completed;
                                }
                            }
                            else
                            {
                                Error err = new Error();
                                err.ErrorType = ErrorType.DisableError;
                                err.Description = "Disable no lock on presence error: clearing power request";
                                ServiceDispatcher.Dispatch(err, FeatureType.NOLOCKONPRESENCE);
                                logger.Error(err.Description);
                                return false;
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error("Error sending command - clear power request");
                            logger.Debug("Error sending command - clear power request " + e.Message);
                            return false;
                        }
                    }
                }
            }
            return false;
        }

        internal void ApplyBatterySettings()
        {
            // Nothing happens while the feature is off. Otherwise the battery provider is removed
            // and registered again, and NoLPListener reads EnableOnBattery and the minute limit
            // from Settings on each battery reading it gets.
            lock (featureLock)
            {
                if (featureEnabled)
                {
                    logger.Debug("NLOP enable with battery = " +
                        Settings.features.NLoPFeatures.EnableOnBattery.ToString() + "low battery minutes remaining = " +
                        Settings.features.NLoPFeatures.LowBatteryRemainingMinutesLimit);

                    logger.Info("Re-setting battery provider to apply options");

                    DisableBatteryProvider();
                    EnableBatteryProvider();
                }
            }
        }

        /// <summary>
        /// Only the stored setting changes; a running wait timer keeps its interval, and the new
        /// value applies from the next StartWaitTimer.
        /// </summary>
        internal void ApplyNLoPWaitIntervalSetting(int waitInterval)
        {
            logger.Info("Setting NLOP wait interval to: " + waitInterval);
            Settings.features.NLoPFeatures.WaitInterval = waitInterval;
        }

        /// <summary>
        /// Turns the feature off as DisableNoLockOnPresence does, so a held request is cleared and
        /// the providers are removed.
        /// </summary>
        internal void OnReceivingProximityError(ContextError contextError)
        {
            var error = new Error();
            error.ErrorType = ErrorType.EnableError;
            // A missing proximity sensor gets its own description; every other error code shares
            // the generic one.
            if (contextError.Code == ErrorCode.HW_PROXIMITY_SENSOR_NOT_FOUND)
            {
                error.Description = "Enable no lock on presence error: Proximity sensor not found on device";
            }
            else
            {
                error.Description = "Enable no lock on presence error";
            }
            ServiceDispatcher.Dispatch(error, FeatureType.NOLOCKONPRESENCE);
            logger.Error(error.Description);

            DisableNoLockOnPresence();
        }
    }
}
