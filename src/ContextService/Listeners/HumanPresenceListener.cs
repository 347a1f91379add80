using ContextService.Dispatcher;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers.proximity;
using System;

namespace ContextService.Listeners
{
    /// <summary>
    /// Forwards proximity readings to the dispatcher and the sensor status, and flags the away
    /// error state on provider errors.
    /// </summary>
    internal class HumanPresenceListener : IContextListener
    {
        private Logger logger = new Logger();

        /// <summary>
        /// Receives proximity items, if the proximity state has changed the operating system is informed
        /// </summary>
        /// <param name="item">the item received from the proximity provider</param>
        public void onSuccess(Item item)
        {
            // The cast below throws for a non proximity item; the catch logs it so callback
            // failures do not escape the listener.
            try
            {
                logger.Debug("HumanPresenceListener onSuccess item", item);
                ProximityItem proximityItem = (ProximityItem)item;
                if (proximityItem.Proximity.WakeCapable)
                {
                    // The SensorStatus object is used to check if the device is able to indicate
                    // human presence via proximiy info, i.e. that the device is following Microsoft guidlines.
                    // If Presence.confidence == 0 it is assumed the device is NOT following Microsoft guidlines.
                    SensorStatus.LidModeIsValid = proximityItem.Proximity.PresenceConfidence != 0;
                    logger.Debug("Lid mode valid = " + SensorStatus.LidModeIsValid, null);

                    //If LidMode is valid there may be a delayed event that needs to be dispatched
                    if (SensorStatus.LidModeIsValid)
                    {
                        // If there are any delayed events, dispatch them...
                        SensingManager.GetInstance().DispatchDelayedExtMonitorEvent();
                    }
                }

                // Dispatch is skipped in modern standby, but the presence status check below
                // always runs.
                if (!ContextService.InModernStandby()) //The client services take care of the proximity event in standby
                {
                    ServiceDispatcher.Dispatch(proximityItem.Proximity, ServiceDispatcher.ContextType.PROXIMITY);
                }
                // The lock state moves under the feature lock, as the lock timer moves it.
                lock (SensingManager.FeatureLock)
                {
                    SensorStatus.CheckPresenceStatus(item);
                }
            }
            catch(Exception e)
            {
                logger.Error("Error in OnSuccess for proximity data", null);
                logger.Debug("Error in OnSuccess for proximity data " + e.Message, null);
            }
        }

        /// <summary>
        /// Provides functionality to update the Sensor Status if a proximity error is received
        /// </summary>
        /// <param name="error">the error associated with the proximity provider</param>
        public void onError(ContextError error)
        {
            // Both branches end by setting the away error state; only the logged text differs.
            if (error.Code == ErrorCode.DEVICE_NOT_FOUND)
            {
                logger.Error("Proximity sensor not found on the device", null);
            }
            else
            {
                logger.Error("Proximity provider error", null);
            }

            logger.Debug("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString() + " Message:" + error.Message, null);

            // Inform the operating system that there is a problem with the proximity sensor
            SensorStatus.IsInAwayErrorState = true;
        }
    }
}
