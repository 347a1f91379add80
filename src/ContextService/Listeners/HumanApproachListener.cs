using ContextService.Dispatcher;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers.humanapproach;
using com.intel.context.providers.proximity;

namespace ContextService.Listeners
{
    /// <summary>
    /// Dispatches the wake event for a detected human approach, or for a proximity wake event, and
    /// tracks whether lid mode is valid.
    /// </summary>
    internal class HumanApproachListener : IContextListener
    {
        private Logger logger = new Logger();

        /// <summary>
        /// Receives Human Approach items, if the human approach is detected the WOA event is dispatched
        /// </summary>
        /// <param name="item">the item received from the human approch or proximity provider</param>
        public void onSuccess(Item item)
        {
            logger.Debug("HumanApproachListener onSuccess item", item);

            if (item is HumanApproachItem)
            {
                logger.Info("HumanApproach wake detected", item);
                // A human approach item with no human detected dispatches nothing.
                if (((HumanApproachItem)item).HumanApproach.isHumanDetected)
                {
                    logger.Info("Human detected", null);
                    ServiceDispatcher.Dispatch(EventType.EVENT_WOA, ServiceDispatcher.ContextType.NEAR);
                }
            }
            else
            {
                // Any item that is neither kind leaves proximityItem null and falls through both
                // checks without action.
                ProximityItem proximityItem = item as ProximityItem;
                if (proximityItem != null && proximityItem.Proximity.WakeCapable)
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

                // Checked independently of WakeCapable, so a wake event still dispatches when lid
                // mode was not updated.
                if ((proximityItem != null && proximityItem.Proximity.WakeEvent) )
                {
                    logger.Info("Proximity wake detected", null);
                    ServiceDispatcher.Dispatch(EventType.EVENT_WOA, ServiceDispatcher.ContextType.NEAR);
                }
            }
        }

        /// <summary>
        /// Provides functionality to update the Sensor Status if a human approach error is received
        /// </summary>
        /// <param name="error">the error associated with the human approach provider</param>
        public void onError(ContextError error)
        {
            // DEVICE_NOT_FOUND gets an extra error line; every error code still sets the near
            // error state below.
            if (error.Code == ErrorCode.DEVICE_NOT_FOUND)
            {
                logger.Error("Human Approach Sensor not found on the device", null);
            }

            logger.Error("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString(), null);
            logger.Debug("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString() + " Message:" + error.Message, null);

            // Inform the operating system that there is a problem with the Human Approach sensor
            SensorStatus.IsInNearErrorState = true;
        }
    }
}
