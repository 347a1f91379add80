/*
 * Base for providers that sample a device on a timer. Start stores the listener and options and
 * schedules Poll at once and then every ReportInterval milliseconds; Stop disposes the timer and
 * drops the listener; Get takes one reading on the caller's thread. Poll runs under the same _lock
 * as Start and Stop, so a tick never sees a half-updated listener and Stop cannot interleave with
 * a polling report. Report turns each Read into onSuccess, into a DEVICE_NOT_FOUND error when Read
 * returns null, or into a PROVIDER_ERROR carrying the exception message.
 */
using System;
using System.Threading;

using Newtonsoft.Json;

using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;

namespace com.intel.context.providers
{
    /// <summary>
    /// A provider that reads its device every ReportInterval and reports a reading when it differs
    /// from the last one. Read returns null when the device is absent.
    /// </summary>
    public abstract class PollingProvider : IProvider
    {
        private readonly object _lock = new object();
        private Timer _timer;
        private IContextListener _listener;
        private IProviderOptions _options;
        private string _lastReading;

        protected abstract ContextType Type { get; }

        protected abstract Item Read(IProviderOptions options);

        public ContextType getSupportedContextType()
        {
            return Type;
        }

        public void Start(IContextListener listener, IProviderOptions options)
        {
            lock (_lock)
            {
                _listener = listener;
                _options = options;
                // Clearing the last reading makes the first poll after a restart report, even if
                // its value matches what was reported before the Stop.
                _lastReading = null;
                // Null options, or options that are not ProviderOptions, fall back to 1000 ms. A
                // due time of 0 fires the first poll right away.
                int interval = (options as ProviderOptions)?.ReportInterval ?? 1000;
                _timer = new Timer(Poll, null, 0, interval);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
                // A tick that was already queued when the timer was disposed finds a null listener
                // in Poll and returns without reporting.
                _listener = null;
            }
        }

        public void Get(IContextListener listener, IProviderOptions options)
        {
            // Passing false keeps a one-off reading out of change detection, so it neither
            // suppresses a later polling report nor is suppressed by an earlier one.
            Report(listener, options, false);
        }

        private void Poll(object state)
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    Report(_listener, _options, true);
                }
            }
        }

        private void Report(IContextListener listener, IProviderOptions options, bool onChangeOnly)
        {
            Item item = null;
            string error = null;
            try
            {
                item = Read(options);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (item != null)
            {
                // The type is stamped before serialization, so it takes part in the change
                // comparison like any other field.
                item.ContextType = Type;
            }

            // An error, like a reading, is reported again only once it has changed; a single
            // reading for Get leaves the polling's last reading as it is.
            if (onChangeOnly)
            {
                // An error gets an "error: " prefix and an absent device gets the empty string,
                // while an item serializes as a JSON object. A switch between two of the three
                // outcomes therefore always counts as a change. For example, two polls that both
                // throw "timeout" produce one onError, not two.
                string reading = error != null ? "error: " + error
                    : item == null ? "" : JsonConvert.SerializeObject(item, new JsonSerializerSettings { ContractResolver = new NoTimeResolver() });
                if (reading == _lastReading)
                {
                    return;
                }
                _lastReading = reading;
            }

            if (error != null)
            {
                listener.onError(new ContextError { ContextType = Type, Code = ErrorCode.PROVIDER_ERROR, Message = error });
            }
            else if (item == null)
            {
                listener.onError(new ContextError { ContextType = Type, Code = ErrorCode.DEVICE_NOT_FOUND, Message = Type.ShortName + " device not found" });
            }
            else
            {
                listener.onSuccess(item);
            }
        }

        /// <summary>
        /// Compares readings without their time stamps.
        /// </summary>
        private class NoTimeResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override System.Collections.Generic.IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = base.CreateProperties(type, memberSerialization);
                foreach (var property in properties)
                {
                    // The |= keeps any property the base resolver already ignored. Properties are
                    // matched by their JSON name, so only fields serialized as dateTime or ms drop
                    // out of the comparison.
                    property.Ignored |= property.PropertyName == "dateTime" || property.PropertyName == "ms";
                }
                return properties;
            }
        }
    }
}
