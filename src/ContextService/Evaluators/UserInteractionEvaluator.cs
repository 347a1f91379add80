/*
 * Reports presence as TRUE exactly when the user-interaction item says interaction is occurring,
 * and FALSE otherwise.
 */
using com.intel.context.item;
using com.intel.context.providers.away;
using com.intel.context.providers.user.interaction;

namespace ContextService.Evaluators
{
    class UserInteractionEvaluator : IEvaluator
    {
        public PresenceState EvaluatePresenceState(Item item)
        {
            // The direct cast throws for any other item type.
            UserInteractionItem userInteractionItem = (UserInteractionItem)item;
            if (userInteractionItem.UserInteractionValue.UserInteraction)
            {
                return PresenceState.TRUE;
            }
            return PresenceState.FALSE;
        }
    }
}
