/*
 * Reports presence as TRUE while applications or power-request categories are asking to keep power
 * available, and FALSE otherwise.
 */
using com.intel.context.item;
using com.intel.context.providers.away;
using com.intel.context.providers.power.request;

namespace ContextService.Evaluators
{
    class PowerRequestEvaluator : IEvaluator
    {
        public PresenceState EvaluatePresenceState(Item item)
        {
            Logger logger = new Logger();
            // The direct cast throws InvalidCastException for any other item type, so only power
            // request items may be routed here.
            PowerRequestItem powerRequestItem = (PowerRequestItem)item;
            logger.Debug("PowerEvent: " + item.ToString(), null);
            // Either flag alone is enough; both false gives FALSE.
            if (powerRequestItem.PowerRequest.PowerAvailabilityRequestedByApplications || powerRequestItem.PowerRequest.PowerAvailabilityRequestedByCategories)
            {
                logger.Debug(" PowerAvailabilityRequested by Applications = " + powerRequestItem.PowerRequest.PowerAvailabilityRequestedByApplications + "PowerAvailabilityRequested by Categories = " + powerRequestItem.PowerRequest.PowerAvailabilityRequestedByCategories, null);
                return PresenceState.TRUE;
            }
            return PresenceState.FALSE;
        }
    }
}
