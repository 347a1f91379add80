/*
 * Receives proximity and battery readings for the no-lock-on-presence feature and turns them into
 * power request commands on its NoLockOnPresenceController. Presence creates a display power
 * request, while absence starts a one-shot wait timer whose expiry clears that request. Battery
 * status decides whether presence may be honoured at all. Both reading types are handled under one
 * lock, so the battery flag they share is never changed while a presence reading is being acted
 * on.
 */
using ContextService.NoLockOnPresence;
using ContextService.WcfService;

using com.intel.context.commands;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers.battery;
using com.intel.context.providers.proximity;

using System;
using System.Timers;

namespace ContextService.Listeners
{
    internal class NoLPListener : IContextListener
    {
        private NoLockOnPresenceController noLockOnPresence;
        private Logger logger;
        private Timer waitTimer;
        /// <summary>
        /// Guards deviceOnBattery and waitTimer across provider callbacks; the timer's own Elapsed
        /// callback runs outside it, on a thread pool thread.
        /// </summary>
        private readonly object sensorStatusLock;
        /// <summary>
        /// Holds the state from the last battery reading; it is false until one arrives, so
        /// presence is honoured before any reading.
        /// </summary>
        private bool deviceOnBattery;

        public NoLPListener(NoLockOnPresenceController noLockOnPresence)
        {
            this.noLockOnPresence = noLockOnPresence;
            logger = new Logger();
            waitTimer = new Timer();
            sensorStatusLock = new object();
        }

        public void onError(ContextError error)
        {
            // Provider errors go to the controller, which reports them and turns the whole feature
            // off.
            logger.Error("Error enabling proximity provider");
            noLockOnPresence.OnReceivingProximityError(error);
        }

        public void onSuccess(Item item)
        {
            try
            {
                lock (sensorStatusLock)
                {
                    if (item.ContextType.Equals(ContextType.PROXIMITY))
                    {
                        OnReceivingHumanPresence(item);
                    }
                    else if (item.ContextType.Equals(ContextType.BATTERY))
                    {
                        Battery battery = (Battery)item;
                        logger.Debug("Battery item received :" + battery.ToString());
                        // Example: with EnableOnBattery on and a limit of 30 minutes, 45 minutes
                        // of remaining discharge keeps presence on, while 20 minutes clears any
                        // held request and removes presence sensing. Statuses not listed here
                        // leave everything as it is.
                        switch (battery.battery.Status)
                        {
                            case BatteryStatus.DISCHARGING:
                            case BatteryStatus.DISCHARGING_LOW:
                                deviceOnBattery = true;
                                if (Settings.features.NLoPFeatures.EnableOnBattery && battery.battery.RemainingDischargeTimeTotalMinutes > Settings.features.NLoPFeatures.LowBatteryRemainingMinutesLimit)
                                {

                                    logger.Debug("Enable On Battery = " + Settings.features.NLoPFeatures.EnableOnBattery.ToString() +
                                        "  LowBatteryRemainingMinutesLimit = " + Settings.features.NLoPFeatures.LowBatteryRemainingMinutesLimit +
                                        ". Re-enabling human presence.");
                                    logger.Info("Enable on battery = true and current battery disacharge time > setting by user. Enabling human presence");
                                    noLockOnPresence.EnableHumanPresence();
                                }
                                else
                                {
                                    logger.Debug("Enable On Battery = " + Settings.features.NLoPFeatures.EnableOnBattery.ToString() +
                                        "  LowBatteryRemainingMinutesLimit = " + Settings.features.NLoPFeatures.LowBatteryRemainingMinutesLimit + ". Disabling HUP");
                                    logger.Info("Enable On Battery = " + Settings.features.NLoPFeatures.EnableOnBattery.ToString() +
                                        " .Current BatteryRemainingMinutesLimit= " + battery.battery.RemainingDischargeTimeTotalMinutes + " Disabling human presence");
                                    // Called directly with null arguments to clear the held power
                                    // request now rather than waiting for the timer.
                                    OnWaitTimerElapsed(null, null);
                                    noLockOnPresence.DisableHumanPresence();
                                }

                                break;
                            case BatteryStatus.CHARGING:
                            case BatteryStatus.CHARGING_LOW:
                            // On AC power, presence sensing is restored regardless of the battery
                            // settings; EnableHumanPresence does nothing if it is already on or
                            // the feature is off.
                            case BatteryStatus.UNCONFIGURED_AC_POWER:
                                deviceOnBattery = false;
                                logger.Debug("On AC power, re-enable NLOP.");
                                noLockOnPresence.EnableHumanPresence();
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("No lock on presence encountered unexpected error.");
                logger.Debug(e.Message);
            }
        }

        private void OnReceivingHumanPresence(Item item)
        {
            try
            {
                ProximityItem proximityItem = (ProximityItem)item;

                // Without the helper callback handle nothing is sent, since both power request
                // commands go through it.
                if (HelperSensing.CallbackHelperHandle != null)
                {
                    if (proximityItem.Proximity.HumanPresence)
                    {
                        logger.Debug("Human presence: " + proximityItem.Proximity.HumanPresence.ToString() +
                            " Device on Battery:" + deviceOnBattery.ToString() + " EnableOnBattery:" + Settings.features.NLoPFeatures.EnableOnBattery.ToString());
                        // Presence is honoured on AC power, or on battery only when
                        // EnableOnBattery is set.
                        if (!deviceOnBattery || Settings.features.NLoPFeatures.EnableOnBattery)
                        {
                            // A presence reading cancels a pending absence countdown so the
                            // request isn't cleared while the user is back.
                            if (waitTimer.Enabled)
                            {
                                waitTimer.Elapsed -= OnWaitTimerElapsed;
                                waitTimer.Dispose();
                                waitTimer.Enabled = false;
                                logger.Info("Wait timer stopped");
                            }
                            // Repeated presence readings are cheap here because SendCommand
                            // creates a request only when none is held.
                            noLockOnPresence.SendCommand(CommandType.CreatePowerRequest);
                        }
                    }
                    else
                    {
                        logger.Debug("User not present");
                        StartWaitTimer();
                    }
                }
                else
                {
                    logger.Debug("Helper is not running so no action taken");
                }
                
            }
            catch (Exception e)
            {
                logger.Error("Receive NLOP human prencense item error");
                logger.Debug(e.Message);
            }
        }

        private void StartWaitTimer()
        {
            try
            {
                // A running timer is left alone, so the countdown runs from the first absence
                // reading: with WaitInterval 10000 the request is cleared 10 seconds after the
                // user first left, unless presence returns first.
                if (!waitTimer.Enabled)
                {
                    // System.Timers.Timer requires a positive interval, so a zero interval clears
                    // the request immediately instead of starting a timer.
                    if (Settings.features.NLoPFeatures.WaitInterval == 0)
                    {
                        logger.Debug("NLOP wait interval = 0, clear Power request");
                        OnWaitTimerElapsed(null, null);
                    }
                    else
                    {
                        logger.Info("Starting wait timer. Interval: " + Settings.features.NLoPFeatures.WaitInterval);
                        waitTimer = new Timer(Settings.features.NLoPFeatures.WaitInterval);
                        waitTimer.Elapsed += OnWaitTimerElapsed;
                        // With AutoReset off the timer fires once per absence; the next absence
                        // reading starts a new timer.
                        waitTimer.AutoReset = false;
                        waitTimer.Enabled = true;
                        waitTimer.Start();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("unexpected error occurred while enabling no lock on presence feature");
                logger.Debug(e.Message);
            }
        }

        private void OnWaitTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            logger.Info("Wait timer elapsed");
            noLockOnPresence.SendCommand(CommandType.ClearPowerRequest);
        }
    }
}
