/*
 * Reacts to display information readings by tracking whether an external monitor is attached,
 * using the shared SensorStatus flags. When the monitor count first rises above one, it either
 * dispatches an external monitor event at once, if the lid mode is already known to be valid, or
 * parks the item in SensorStatus.DelayedDisplayInformationItem. The hinge and lid listeners call
 * DispatchDelayedExtMonitorEvent once they find the mode valid. After every reading, including
 * single-monitor ones, the lock and wake external monitor options are reapplied.
 */
using ContextService.WcfService;
using System;
using System.Threading;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers.displayInformation;
using ContextService.Dispatcher;

namespace ContextService.Listeners
{
    class DisplayInfoListener : IContextListener
    {
        private Logger logger = new Logger();
        private Options options = new Options();

        public void onSuccess(Item item)
        {
            try
            {
                logger.Debug("DisplayInfoListener onSuccess item", item);
                DisplayInformationItem instance = (DisplayInformationItem)item;
                logger.Debug("SensorStatus.externalMonitorConnected = " + SensorStatus.externalMonitorConnected.ToString());

                //Connected Monitor
                if (instance.NumberOfMonitors > 1)
                {
                    // Only the change from one monitor to several dispatches: going from 1 to 2
                    // monitors fires the event, 2 to 3 does nothing, and dropping back to 1 resets
                    // the flag so the next rise fires again.
                    if (!SensorStatus.externalMonitorConnected)
                    {
                        SensorStatus.externalMonitorConnected = true;
                        //lidMode is already known
                        if (SensorStatus.LidModeIsValid)
                        {
                            logger.Debug("LidModeIsValid = " + SensorStatus.LidModeIsValid.ToString() + " , dispatching as normal");
                            SensorStatus.DelayedDisplayInformationItem = null;
                            //wait for up to 5 seconds for the LockWorkstation helper to apply settings
                            for(int i=0; (!Settings.features.lockFeatures.WALEnabled && !Settings.features.wakeFeatures.WOAEnabled && i < 5000); i=i+500)
                            {
                                Thread.Sleep(500);
                            }
                            
                            ServiceDispatcher.Dispatch(EventType.EVENT_EXTERNAL_MONITOR, ServiceDispatcher.ContextType.DISPLAY_INFORMATION);
                        }
                        else
                        {
                            //lidMode is not known yet, save it
                            logger.Debug("LidModeIsValid is false, saving DelayedDisplayInformationItem");
                            SensorStatus.DelayedDisplayInformationItem = instance;
                        }
                    }

                }
                else
                {
                    logger.Debug("Only 1 monitor so setting SensorStatus.externalMonitorConnected = false");
                    SensorStatus.externalMonitorConnected = false;
                    SensorStatus.DelayedDisplayInformationItem = null;
                }
                options.ApplyExternalMonitorOptionsForLock();
                options.ApplyExternalMonitorOptionsForWake();
            }
            catch (Exception e)
            {
                logger.Error("Failed at Display Info action");
                logger.Debug(e.Message);
            }
        }

        public void onError(ContextError error)
        {
            logger.Error("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString());
            logger.Debug("ContextType: " + error.ContextType.ToString() + " ErrorCode:" + error.Code.ToString() + " Message:" + error.Message);
            // EnableNoLockOnPresence checks this away error flag after starting its providers and
            // refuses to stay enabled while it is set.
            SensorStatus.IsInAwayErrorState = true;
        }
    }
}
