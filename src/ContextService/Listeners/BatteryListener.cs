/*
 * Switches the human approach provider on or off according to battery level, so that approach
 * sensing is not kept running on a nearly drained battery. Errors from the battery provider are
 * only logged. Each item is checked against the shared SensingManager singleton. Nothing happens
 * unless the item is a battery reading and the near feature is enabled. The direction is then
 * chosen by comparing the remaining discharge minutes with a low-battery limit from settings.
 */
using ContextService.Dispatcher;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers.battery;
using System;

namespace ContextService.Listeners
{
    internal class BatteryListener : IContextListener
    {
        private Logger logger = new Logger();

        /// <summary>
        /// Receives battery error notifications
        /// </summary>
        /// <param name="error">the error received from the battery provider</param>
        public void onError(ContextError error)
        {
            logger.Error("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString(), null);
            logger.Debug("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString() + " Message:" + error.Message, null);
        }

        /// <summary>
        /// Recieves battery items, these items are forwarded to the Human Approach provider to enable or disable as required
        /// </summary>
        /// <param name="item">the item received from the battery provider</param>
        public void onSuccess(Item item)
        {
            logger.Debug("BatteryListener onSuccess item", item);

            SensingManager sensingManager = SensingManager.GetInstance();

            // Both checks must pass; any other item, or a disabled near feature, leaves the
            // provider untouched.
            if ((item.ContextType == ContextType.BATTERY) && sensingManager.IsNearFeatureEnabled())
            {
                Battery batteryItem = (Battery)item;
                int remainingDischargeMinutes = batteryItem.battery.RemainingDischargeTimeTotalMinutes;
                bool batteryOnAcPower = BatteryFullOrCharging(batteryItem.battery.Status);
                // A negative remaining time is treated as a full battery, so a reading such as -1
                // can never trip the low-battery branch.
                bool batteryFull = remainingDischargeMinutes < 0;
                bool humanApproachProviderEnabled = sensingManager.IsHumanApproachProviderEnabled();

                // Disable only when the provider is running, on battery power and under the limit.
                // For example, with a limit of 30, a reading of 25 minutes disables it and 45 does
                // not.
                if (humanApproachProviderEnabled && !batteryOnAcPower && !batteryFull && remainingDischargeMinutes < Settings.features.wakeFeatures.LowBatteryRemainingMinutesLimit)
                {
                    logger.Debug("Remaining battery discharge time less than " + Settings.features.wakeFeatures.LowBatteryRemainingMinutesLimit + " minutes. Disabling HumanApproachProvider", null);
                    sensingManager.DisableHumanApproachProvider();
                }
                else if (!humanApproachProviderEnabled && SensorStatus.ExternalMonitorWakeEnabled()
                    && (batteryOnAcPower || batteryFull || remainingDischargeMinutes >= Settings.features.wakeFeatures.LowBatteryRemainingMinutesLimit))
                {
                    // Re-enable only when external monitor wake is allowed and power is adequate:
                    // on AC, full, or at or above the limit. With a limit of 30, exactly 30
                    // qualifies because the check is >=.
                    logger.Debug("Battery charging or remaining discharge time >= " + Settings.features.wakeFeatures.LowBatteryRemainingMinutesLimit + " minutes. Enabling HumanApproachProvider", null);
                    // A failure to enable is caught and logged so the listener keeps handling
                    // items; a later battery item reaches this branch again while the provider
                    // still reports disabled.
                    try
                    {
                        sensingManager.EnableHumanApproachProvider();
                    }
                    catch (Exception e)
                    {
                        logger.Error("Enable Human approach failed", null);
                        logger.Debug("Enable Human approach err: " + e.Message, null);
                    }
                }
                else
                {
                    // Reached when the provider state already matches the power situation or
                    // external monitor wake is off.
                    logger.Debug("No action taken. humanApproachProviderEnabled = " + humanApproachProviderEnabled + ", remainingDischargeMinutes = " + remainingDischargeMinutes + ", batteryOnAcPower = " + batteryOnAcPower + ", LowBatteryRemainingMinutesLimit = " + Settings.features.wakeFeatures.LowBatteryRemainingMinutesLimit + ", SensorStatus.ExternalMonitorWakeEnabled() = " + SensorStatus.ExternalMonitorWakeEnabled(), null);
                }
            }
            else
            {
                logger.Debug("Either item was not a battery or the near feature is not enabled, no action taken.", null);
            }
        }

        /// <summary>
        /// HIGH and AC_ONLINE count as on AC power; any other status is treated as discharging.
        /// </summary>
        private bool BatteryFullOrCharging(BatteryStatus batteryStatus)
        {
            return (batteryStatus == BatteryStatus.HIGH || batteryStatus == BatteryStatus.AC_ONLINE);
        }
    }
}
