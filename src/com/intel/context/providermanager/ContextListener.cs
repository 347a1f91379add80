/*
 * Fans each item or error that a provider reports out to every registered external listener, each
 * on a newly started thread. The provider calls onSuccess or onError, which go through
 * broadcastProviderMessage; that method holds a lock on ExternalListeners while it starts one
 * thread per listener, and each thread calls NotifyAppListener to dispatch. ProviderManager shares
 * that list and locks the same list object when it changes it.
 */
using System.Collections.Generic;
using System.Threading;

using com.intel.context.listeners;
using com.intel.context.item;
using com.intel.context.error;
using com.intel.context.statemanager;
namespace com.intel.context.providermanager
{
    class ContextListener : IContextListener
    {
        public List<IContextListener> ExternalListeners { get; set; }

        public StateManager _stateManager = StateManager.getInstance();
        public ContextListener()
        {
            ExternalListeners = new List<IContextListener>();
        }

        /// <summary>
        /// This method is called by the Provider if an Item of requested type has been created or updated
        /// </summary>
        /// <param name="item"></param>
        public void onSuccess(Item item)
        {
            broadcastProviderMessage(item);
        }

        /// <summary>
        /// This methid is called by the Provider if any error has happened 
        /// </summary>
        /// <param name="error"></param>
        public void onError(ContextError error)
        {
            broadcastProviderMessage(error);
        }


      public void NotifyAppListener(IContextListener listener, object itemOrError)
        {
            // Only an object whose exact runtime type is ContextError goes to onError; any other
            // object, including a subclass of ContextError, is cast to Item.
            if (itemOrError.GetType() == typeof(ContextError))
            {
                listener.onError((ContextError)itemOrError);
            }
            else
            {
                listener.onSuccess((Item)itemOrError);
            }
        }

        private async void BroadcastMessage(IContextListener listener, object itemOrError)
        {
            // Each listener gets its own thread, so a slow listener holds up neither the others
            // nor the provider's call. The order in which listeners are notified is therefore not
            // fixed.
            Thread t = new Thread(() =>
            {
                NotifyAppListener(listener, itemOrError);
            });
            t.Start();
        }

        private void broadcastProviderMessage(object itemOrError)
        {
            lock (ExternalListeners)
            {
                if (ExternalListeners.Count == 0)
                {
                    return;
                }
                // The lock covers only the starting of threads. The listener callbacks run later
                // on those threads, outside the lock.
                foreach (IContextListener listener in ExternalListeners)
                {
                    BroadcastMessage(listener, itemOrError);                    
                }
            }
        }
    }
}
