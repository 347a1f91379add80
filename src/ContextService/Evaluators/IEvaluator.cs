/*
 * Contract for turning one context item into a PresenceState.
 */
using com.intel.context.item;
using com.intel.context.providers.away;

namespace ContextService.Evaluators
{
    interface IEvaluator
    {
        PresenceState EvaluatePresenceState(Item item);
    }
}
