/*
 * Checks a single hinge angle reading against the configured angle ranges of whichever of the wake
 * and walk-away lock features are on, and publishes the result in SensorStatus.LidModeIsValid. A
 * valid result also triggers any delayed external monitor dispatch. The hinge provider is disabled
 * after each reading, so each enable yields one check. A missing hinge sensor counts as a valid
 * lid mode.
 */
using System;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers.hinge;

namespace ContextService.Listeners
{
    class HingeListener: IContextListener
    {
        /// <summary>
        /// Entries that don't hold exactly two values are skipped and not counted. The bounds are
        /// inclusive and the loop stops at the first match: for ranges [0,90] and [180,360], angle
        /// 90 matches the first, while angle 120 counts both and matches neither. Both ref values
        /// carry across calls, so a match in either list wins.
        /// </summary>
        private void SearchValidHingeAngleRangeList(System.Collections.Generic.List<System.Collections.Generic.List<int>> validHingeAngleRangeList, int hingeAngle, ref bool hingeAngleInRange, ref int countOfValidRanges)
        {
            foreach (System.Collections.Generic.List<int> range in validHingeAngleRangeList)
            {
                //make sure the range has 2 values - 0 - min and 1 - max
                if (range.Count == 2)
                {
                    countOfValidRanges++;
                    logger.Debug("Foreach: Min = " + range[0] + ", Max = " + range[1]);
                    //if the hinge angle falls in this range, lid mode is valid
                    if (hingeAngle >= range[0] && hingeAngle <= range[1])
                    {
                        logger.Debug("Found a range this hinge angle falls into");
                        hingeAngleInRange = true;
                        break;
                    }
                }
            }
        }

        private Logger logger = new Logger();
        public void onError(ContextError error)
        {
            if (error.Code == ErrorCode.HW_HINGE_SENSOR_NOT_FOUND)
            {
                logger.Error("Hinge Sensor not found on the device");
            }
            logger.Error("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString());
            logger.Debug("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString() + " Message:" + error.Message);
            
            if (error.Code == ErrorCode.HW_HINGE_SENSOR_NOT_FOUND)
            {
                // Without a hinge sensor the lid mode is treated as valid, so devices lacking one
                // aren't held back; other error codes leave the flag unchanged.
                SensorStatus.LidModeIsValid = true;
                logger.Error("Hinge Sensor not found on the device");
            }
            else
            {
                logger.Error("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString());
            }

            logger.Debug("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString() + " Message:" + error.Message);
        }

        public void onSuccess(Item item)
        {
            logger.Debug("HingeListener onSuccess item", item);
            logger.Info("Received hinge sensor item");
            
            var lidModeIsValid = false;
            int countOfValidRanges = 0;

            HingeItem hingeItem = (HingeItem)item;

            logger.Debug("HINGE ITEM", hingeItem);

            var sensingManager = SensingManager.GetInstance();
            if (sensingManager.IsNearFeatureEnabled())
            {
                logger.Debug("Near is enabled so checking wake settings");
                logger.Debug("Count of ValidHingeAngleRangeList = " + Settings.features.wakeFeatures.ValidHingeAngleRangeList.Count);
                SearchValidHingeAngleRangeList(Settings.features.wakeFeatures.ValidHingeAngleRangeList, hingeItem.Hinge.HingeAngle, ref lidModeIsValid, ref countOfValidRanges);  
            }
            if(sensingManager.IsAwayFeatureEnabled())
            {
                logger.Debug("Walk Away Lock is enabled so checking lock settings");
                logger.Debug("Count of ValidHingeAngleRangeList = " + Settings.features.lockFeatures.ValidHingeAngleRangeList.Count);
                SearchValidHingeAngleRangeList(Settings.features.lockFeatures.ValidHingeAngleRangeList, hingeItem.Hinge.HingeAngle, ref lidModeIsValid, ref countOfValidRanges);
            }

            //if ValidHingeAngleRangeList is empty, accept anything
            if (countOfValidRanges == 0)
            {
                logger.Debug("No Angle Ranges. Accepting anything");
                // The count also stays at zero when both features are off or every entry is
                // malformed, so those cases accept any angle too.
                lidModeIsValid = true;
            }

            if (lidModeIsValid)
            {
                sensingManager.DispatchDelayedExtMonitorEvent();
            }

            logger.Debug("Setting LidModeIsValid to " + lidModeIsValid.ToString());
            SensorStatus.LidModeIsValid = lidModeIsValid;
            // Turning the provider off after one reading makes this a one-shot check; a new
            // reading needs the hinge provider enabled again.
            sensingManager.DisableHingeProvider();
        }
    }
}
