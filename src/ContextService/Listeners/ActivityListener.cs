/*
 * Receives activity context readings and passes each successful item to
 * SensorStatus.CheckSensorStatus; errors are only logged with their context type, code and
 * message.
 */
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;

namespace ContextService.Listeners {
  internal class ActivityListener : IContextListener {
    public void onSuccess(Item item) {
      logger.Debug("ActivityListener onSuccess item", item);
      SensorStatus.CheckSensorStatus(item);
    }

    public void onError(ContextError error) {
      logger.Debug("ActivityListener onError: " + error.ContextType + " ErrorCode:" + error.Code);
      logger.Debug("ContextType: " + error.ContextType + " ErrorCode:" + error.Code + " Message:" + error.Message);
    }

    Logger logger = new Logger();
  }
}
