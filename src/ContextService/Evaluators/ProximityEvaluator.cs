/*
 * Turns a proximity item into presence: a Fusion value equal to zero means absent (FALSE), and any
 * other value means present (TRUE).
 */
using com.intel.context.item;
using com.intel.context.providers.away;
using com.intel.context.providers.proximity;
using System;

namespace ContextService.Evaluators
{
    class ProximityEvaluator : IEvaluator
    {
        public PresenceState EvaluatePresenceState(Item item)
        {
            // The cast throws if the item is not a ProximityItem.
            Proximity proximity = ((ProximityItem)item).Proximity;
            Logger logger = new Logger();
            if (proximity.Fusion.Equals(0))
            {
                logger.Debug("Returning PresenceState.FALSE", null);
                return PresenceState.FALSE;
            }
            else
            {
                logger.Debug("Returning PresenceState.TRUE", null);
                return PresenceState.TRUE;
            }
        }
    }
}
