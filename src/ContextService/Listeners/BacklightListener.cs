/*
 * Turns one asynchronous backlight reading into the result of a TaskCompletionSource handed in by
 * the caller. A success completes the task with the item cast to DeviceBacklightItem, and an error
 * faults it. Either callback drops its reference afterwards, so only the first callback to arrive
 * completes the task.
 */
using System;
using System.Threading.Tasks;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers.device.backlight;

namespace ContextService.Listeners
{
    class BacklightListener : IContextListener
    {
        private Logger logger = new Logger();
        TaskCompletionSource<DeviceBacklightItem> completionSource;

        public BacklightListener(TaskCompletionSource<DeviceBacklightItem> completionSource)
        {
            this.completionSource = completionSource;
        }

        public void onError(ContextError error)
        {
            try
            {
                if (completionSource != null)
                {
                    // The exception handed to the waiting task carries only the error's ToString
                    // text as its message.
                    completionSource.SetException(new Exception(error.ToString()));
                    completionSource = null;
                    logger.Error("ContextType: " + error.ContextType?.ToString() + " ErrorCode:" + error.Code.ToString());
                    logger.Debug("ContextType: " + error.ContextType?.ToString() + " ErrorCode:" + error.Code.ToString() + " Message:" + error.Message);
                }            
            }
            catch (Exception e)
            {
                logger.Error("Error getting device brightness");
                logger.Debug("Error getting device brightness " + e.Message);
            }
        }

        public void onSuccess(Item item)
        {
            logger.Debug("BackLightListener onSuccess item", item);
            if (completionSource != null)
            {   
                // Clearing the field after completing matters because SetResult on an already
                // completed source throws InvalidOperationException; later callbacks only reach
                // the log.
                completionSource.SetResult((DeviceBacklightItem)item);
                completionSource = null;
            }
        }
    }
}
