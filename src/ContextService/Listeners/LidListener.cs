/*
 * Checks each lid mode reading against the valid lid modes of the enabled wake and walk-away lock
 * features. It sets SensorStatus.LidModeIsValid and, when the mode is valid, triggers any delayed
 * external monitor dispatch. A missing lid sensor counts as valid.
 */
using System;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers.lid;
using com.intel.context.error;
using System.Linq;

namespace ContextService.Listeners
{
    internal class LidListener : IContextListener
    {
        private Logger logger = new Logger();
        public void onError(ContextError error)
        {
            logger.Error("LidListener onError.");
            logger.Debug("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString() + " Message:" + error.Message);
            if (error.Code == ErrorCode.HW_LID_SENSOR_NOT_FOUND)
            {
                // Without a lid sensor the lid mode is treated as valid, so external monitor
                // handling isn't held back; other error codes leave the flag as it was.
                SensorStatus.LidModeIsValid = true;
                logger.Info("Lid sensor not found on this device");
                return;
            }
            logger.Error("LidListener onError.");
        }

        public void onSuccess(Item item)
        {
            logger.Debug("LidListener onSuccess item", item);
            logger.Info("Received lid sensor item");

            var lidItem = (LidItem)item;

            var validLidModeListCombined = new System.Collections.Generic.List<int>();
            var sensingManager = SensingManager.GetInstance();
            if (sensingManager.IsNearFeatureEnabled())
            {
                // Union drops duplicates: wake [1,2] with lock [2,3] gives [1,2,3].
                validLidModeListCombined = validLidModeListCombined.Union(Settings.features.wakeFeatures.ValidLidModeList).ToList();
            }
            if (sensingManager.IsAwayFeatureEnabled())
            {
                validLidModeListCombined = validLidModeListCombined.Union(Settings.features.lockFeatures.ValidLidModeList).ToList();
            }
            // An empty combined list, including when both features are off, accepts any mode;
            // otherwise the mode must appear in the list.
            if(validLidModeListCombined.Count == 0 || validLidModeListCombined.Contains(lidItem.Lid.LidMode))
            {
                logger.Debug("ValidLidModeList.Count = " + Settings.features.wakeFeatures.ValidLidModeList.Count);
                SensorStatus.LidModeIsValid = true;
                sensingManager.DispatchDelayedExtMonitorEvent();
            }
            else
            {
                SensorStatus.LidModeIsValid = false;
            }

            logger.Debug("SensorStatus.LidModeIsValid set to " + SensorStatus.LidModeIsValid.ToString());
        }
    }
}
