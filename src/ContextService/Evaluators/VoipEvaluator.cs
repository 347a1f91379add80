/*
 * Reports presence as TRUE only while a call is connected and its Lync status is in progress,
 * logging the item and both statuses on either branch.
 */
using com.intel.context.item;
using com.intel.context.providers.away;
using com.intel.context.providers.voip;

namespace ContextService.Evaluators
{
    class VoipEvaluator : IEvaluator
    {
        public PresenceState EvaluatePresenceState(Item item)
        {
            Logger logger = new Logger();
            VOIPItem voipItem = (VOIPItem)item;
            logger.Debug("VOIPEvent: " + item.ToString(), null);
            // Both conditions must hold: a connected call whose Lync status is anything but
            // InProgress, or the reverse, yields FALSE.
            if (voipItem.VOIPCallStatus == CallStatus.Connected && voipItem.LyncStatus == LyncStatus.InProgress)
            {
                logger.Debug("Lync call is connected = " + voipItem.VOIPCallStatus, null);
                logger.Debug("Lync call is in progress = " + voipItem.LyncStatus, null);
                return PresenceState.TRUE;
            }
            else
            {
                // These lines print the actual values, which may show that only one of the two
                // conditions failed.
                logger.Debug("Lync call is not connected = " + voipItem.VOIPCallStatus, null);
                logger.Debug("Lync call is not in progress = " + voipItem.LyncStatus, null);
                return PresenceState.FALSE;
            }
        }
    }
}
