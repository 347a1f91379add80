/*
 * Starts context providers on demand for each context type and routes their output to per-type
 * listener lists. A single lazily built instance keeps three tables keyed by ContextType: the
 * provider registry, a ProviderListenerMap holding the ContextListener a provider reports to, and
 * a count of active enables. EnableProvider looks up or creates the map, creating and registering
 * a provider by reflection when the map is new and no provider is registered. It then adds the
 * caller's listeners and starts the provider only on the first enable. DisableProvider stops the
 * provider when the count is used up. When locks nest, thisLock is taken before a listener list or
 * providerCounter.
 */
using System;
using System.Collections.Generic;

using com.intel.context.providers;
using com.intel.context.item;
using com.intel.context.error;
using com.intel.context.listeners;
using com.intel.context.statemanager;

namespace com.intel.context.providermanager
{
    class ProviderManager
    {
        private Dictionary<ContextType, IProvider> _savedProviders;
        /// <summary>
        /// One map per context type, created on first need and dropped by RemoveContextListeners
        /// once the type has no listeners and no active enable, or dropped in bulk by
        /// RemoveAllContextListeners.
        /// </summary>
        private Dictionary<ContextType, ProviderListenerMap> _providersListenersMap;
        private StateManager _stateManager;
        
        public Dictionary<ContextType, IProvider> ProviderRegistry { get; set; }

        
        private static ProviderManager _providerManager;
        private static readonly Object instanceLock = new Object();
        /// <summary>
        /// A type has a key here from its first enable until the matching disable or
        /// DisableAllProviders, and RemoveContextListeners treats the key as meaning the provider
        /// is running.
        /// </summary>
        private Dictionary<ContextType, int> providerCounter;

        private Object thisLock = new Object();


        /// <summary>
        /// Lazy creation under instanceLock, so only one instance is ever built.
        /// </summary>
        public static ProviderManager GetInstance()
        {
            lock (instanceLock)
            {
                if (_providerManager == null)
                {
                    _providerManager = new ProviderManager();
                }
            }

            return _providerManager;
        }

        public void Register(ContextType contextType, IProvider provider)
        {
            if (ProviderRegistry == null)
            {
                ProviderRegistry = new Dictionary<ContextType, IProvider>();
            }

            // Indexer assignment replaces any provider already registered for the type instead of
            // throwing, as Add would.
            ProviderRegistry[contextType] = provider;
        }

        /// <summary>
        /// Removes only the registry entry: it neither stops the provider nor touches its enable
        /// count or listener map.
        /// </summary>
        public void UnRegister(ContextType contextType)
        {
            ProviderRegistry.Remove(contextType);
        }

        /// <summary>
        /// Clears registrations without stopping providers; enable counts and listener maps stay.
        /// </summary>
        public void UnRegisterAllContextTypes()
        {
            ProviderRegistry.Clear();
        }


        private ProviderManager()
        {
            ProviderRegistry = new Dictionary<ContextType, IProvider>();
            _providersListenersMap = new Dictionary<ContextType, ProviderListenerMap>();
            providerCounter = new Dictionary<ContextType, int>();
            _stateManager = StateManager.getInstance();
        }

   
        public void EnableProvider(ContextType contextType, IProviderOptions options)
        {
            EnableProvider(contextType, options, null);
        }

        /// <summary>
        /// Listeners are added on every call, but the provider starts only on the first; later
        /// calls just raise the count, and their options are not applied because Start has already
        /// run. GetInitializedProviderMap takes thisLock again, which a C# lock allows on the same
        /// thread.
        /// </summary>
        public void EnableProvider(ContextType contextType, IProviderOptions options, List<IContextListener> listeners)
        {
            lock (thisLock)
            {
                ProviderListenerMap providerMap = GetInitializedProviderMap(contextType);
                // Throws KeyNotFoundException if the type has no registered provider;
                // GetInitializedProviderMap registers one only when it creates a new map.
                IProvider provider = ProviderRegistry[contextType];

                if (null != listeners)
                {
                    lock (providerMap.ContextListener.ExternalListeners)
                    {
                        providerMap.ContextListener.ExternalListeners.AddRange(listeners);
                    }
                }

                lock (providerCounter)
                {
                    if (providerCounter.ContainsKey(contextType))
                    {
                        providerCounter[contextType]++;
                    }
                    else
                    {
                        providerCounter.Add(contextType, 1);

                        // Example: enable twice, then disable twice, and the count goes 1, 2, then
                        // 1, and the second disable calls Stop. Start receives the map's
                        // ContextListener, so listeners added to that map later are reached too.
                        provider.Start(providerMap.ContextListener, options);
                    }
                }

            }
        }

        /// <summary>
        /// A one-off request: the caller's listener goes straight to the provider, bypassing the
        /// listener map and the enable count. No provider is created here, so the indexer throws
        /// KeyNotFoundException for an unregistered type.
        /// </summary>
        internal void GetItem(ContextType contextType, IContextListener listener, IProviderOptions options)
        {
            ProviderRegistry[contextType].Get(listener, options);
        }

      

        private ProviderListenerMap GetInitializedProviderMap(ContextType contextType)
        {
            lock (thisLock)
            {
                ProviderListenerMap map;

                if (_providersListenersMap.TryGetValue(contextType, out map))
                {
                    return map;
                }

                if (!(ProviderRegistry.ContainsKey(contextType)))
                {
                    // Activator uses the provider class's parameterless constructor. It throws
                    // ArgumentNullException when the type has no provider class, as for types
                    // created by FromIdentifier or FromShortName.
                    Register(contextType, (IProvider)Activator.CreateInstance(contextType.GetProviderType()));
                }

                map = new ProviderListenerMap
                {
                    ContextListener = new ContextListener()
                };

                _providersListenersMap.Add(contextType, map);

                return map;
            }
        }

        /// <summary>
        /// Guarded only by providerCounter, not thisLock. A type that was never enabled, or is
        /// already disabled, leaves everything unchanged, and the listener map is kept either way.
        /// </summary>
        public void DisableProvider(ContextType contextType)
        {
            if (ProviderRegistry.ContainsKey(contextType))
            {
                IProvider provider = ProviderRegistry[contextType];

                lock (providerCounter)
                {
                    if (providerCounter.ContainsKey(contextType))
                    {
                        // At count 1 this is the last enable, so the provider is stopped and the
                        // key removed, letting the next EnableProvider start it again.
                        if (providerCounter[contextType] == 1)
                        {
                            provider.Stop();
                            providerCounter.Remove(contextType);
                        }
                        else
                        {
                            providerCounter[contextType]--;
                        }
                    }
                }

 
            }
        }

        /// <summary>
        /// Stops every registered provider regardless of its count, including any never started,
        /// then forgets all counts so the next EnableProvider of each type starts it afresh.
        /// Registrations and listener maps are kept.
        /// </summary>
        public void DisableAllProviders()
        {
            foreach (ContextType contextType in ProviderRegistry.Keys)
            {
                if (ProviderRegistry.ContainsKey(contextType))
                {
                    IProvider provider = ProviderRegistry[contextType];
                    provider.Stop();  
                }
            }

            lock (providerCounter)
            {
                providerCounter.Clear();
            }
        }


        /// <summary>
        /// Creates the map, and a provider if needed, without starting it; the listener hears
        /// nothing until some EnableProvider starts the provider. List.Add accepts duplicates, so a
        /// listener added twice gets each message twice.
        /// </summary>
        public void AddContextListeners(ContextType contextType, IContextListener listener)
        {
            ProviderListenerMap map = GetInitializedProviderMap(contextType);

            lock (map.ContextListener.ExternalListeners)
            {
                map.ContextListener.ExternalListeners.Add(listener);
            }
        }

        public void RemoveContextListeners(ContextType contextType, IContextListener listener)
        {
            lock (thisLock)
            {
                if (_providersListenersMap.ContainsKey(contextType))
                {
                    ProviderListenerMap map = _providersListenersMap[contextType];
                    lock (map.ContextListener.ExternalListeners)
                    {
                        // Only the first occurrence of the listener is removed.
                        map.ContextListener.ExternalListeners.Remove(listener);
                    }
                    // The map stays while its provider runs, since the provider reports to this
                    // map's listener.
                    lock (providerCounter)
                    {
                        // Example: with one listener and no enable, removing it empties the list
                        // and drops the map, so a later AddContextListeners or EnableProvider
                        // builds a fresh ContextListener.
                        if (map.ContextListener.ExternalListeners.Count == 0 && !providerCounter.ContainsKey(contextType))
                        {
                            _providersListenersMap.Remove(contextType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties each list before dropping the maps, so a provider still running keeps its
        /// ContextListener but reaches no one. Enable counts are untouched, so re-enabling such a
        /// type only raises its count and does not restart it with the new map's listener.
        /// </summary>
        public void RemoveAllContextListeners()
        {
            lock (thisLock)
            {
                foreach (ContextType contextType in _providersListenersMap.Keys)
                {
                    if (_providersListenersMap.ContainsKey(contextType))
                    {
                        ProviderListenerMap map = _providersListenersMap[contextType];
                        lock (map.ContextListener.ExternalListeners)
                        {
                            map.ContextListener.ExternalListeners.Clear();
                        }
                    }

                }
                _providersListenersMap.Clear();
            }

        }
    }
}
