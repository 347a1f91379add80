using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;

namespace com.intel.context.providers.voip
{
    public class VOIPItem : Item
    {
        public CallStatus VOIPCallStatus { get; set; }

        public LyncStatus LyncStatus { get; set; }
    }

    public class VOIPOptions : ProviderOptions
    {
    }

    /// <summary>
    /// The VOIP provider runs in the helper, in the user's session, where the call client is; in
    /// this process it only answers that it is not available here.
    /// </summary>
    public class VOIPProvider : IProvider
    {
        public ContextType getSupportedContextType()
        {
            return ContextType.VOIP;
        }

        public void Start(IContextListener listener, IProviderOptions options)
        {
            Get(listener, options);
        }

        public void Stop()
        {
        }

        public void Get(IContextListener listener, IProviderOptions options)
        {
            listener.onError(new ContextError { ContextType = ContextType.VOIP, Code = ErrorCode.PROVIDER_ERROR_UNAVAILABLE, Message = "The VOIP provider runs in the helper" });
        }
    }
}
