using System;
using System.Threading.Tasks;

using com.intel.context.commands;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providermanager;
using com.intel.context.providers;

namespace com.intel.context
{
    /// <summary>
    /// Entry point of the sensing layer: hands listeners, providers and commands on to the
    /// process-wide ProviderManager.
    /// </summary>
    public class Sensing
    {
        private ProviderManager _providerManager = ProviderManager.GetInstance();

        public void Start(InitCallback callback, bool simulated)
        {
            callback?.onSuccess();
        }

        /// <summary>
        /// Stops every provider and forgets every listener.
        /// </summary>
        public void Stop()
        {
            _providerManager.DisableAllProviders();
            _providerManager.RemoveAllContextListeners();
        }

        public void AddContextTypeListener(ContextType contextType, IContextListener listener)
        {
            _providerManager.AddContextListeners(contextType, listener);
        }

        public void RemoveContextTypeListener(ContextType contextType, IContextListener listener)
        {
            _providerManager.RemoveContextListeners(contextType, listener);
        }

        public void EnableSensing(ContextType contextType, IProviderOptions options)
        {
            _providerManager.EnableProvider(contextType, options);
        }

        public void DisableSensing(ContextType contextType)
        {
            _providerManager.DisableProvider(contextType);
        }

        /// <summary>
        /// One reading, delivered to this listener only.
        /// </summary>
        public void GetItem(ContextType contextType, IContextListener listener, IProviderOptions options)
        {
            if (!_providerManager.ProviderRegistry.ContainsKey(contextType))
            {
                _providerManager.Register(contextType, (IProvider)Activator.CreateInstance(contextType.GetProviderType()));
            }
            _providerManager.GetItem(contextType, listener, options);
        }

        /// <summary>
        /// Runs a command in this process; the task's result is the command's result.
        /// </summary>
        public Task<object> SendCommand(CommandType commandType, object arguments)
        {
            return commandType.CreateCommand().Execute(arguments);
        }
    }
}
