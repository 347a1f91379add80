/*
 * Wraps the ContextListener that ProviderManager keeps per context type.
 */
using com.intel.context.listeners;

namespace com.intel.context.providermanager
{
    class ProviderListenerMap
    {
        public ContextListener ContextListener { get; set; }
    }
}
