/*
 * Keeps one shared instance that maps each ContextType to the last Item stored for it. setItem
 * overwrites that entry. getItem only reports through the callback whether an entry exists; it
 * does not hand back the item.
 */
using System.Collections.Generic;

using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.stateManager;

namespace com.intel.context.statemanager
{
    /// <summary>
    /// Process-wide store of the last item of each state context type.
    /// </summary>
    class StateManager : IStateManager
    {
        private static StateManager _stateManager = new StateManager();
        private Dictionary<ContextType, Item> _items = new Dictionary<ContextType, Item>();

        public static StateManager getInstance()
        {
            return _stateManager;
        }

        public void getItem(ContextType type, InitCallback callback)
        {
            bool known;
            // Only the dictionary access is locked, and the callback runs after the lock is
            // released, so a slow callback never holds up other threads.
            lock (_items)
            {
                known = _items.ContainsKey(type);
            }

            if (known)
            {
                callback.onSuccess();
            }
            else
            {
                // A type that was never stored ends here with a NODATA error.
                callback.onError(new ContextError { ContextType = type, Code = ErrorCode.PROVIDER_ERROR_NODATA, Message = "No item stored for " + type });
            }
        }

        public void setItem(Item item, InitCallback callback)
        {
            lock (_items)
            {
                // The indexer replaces an earlier item of the same type, where Add would throw.
                _items[item.ContextType] = item;
            }
            callback.onSuccess();
        }
    }
}
