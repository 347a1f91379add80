/*
 * Base for providers backed by a Windows 7 sensor API device. FindSensor picks a sensor by type
 * and optional id, then applies the interval and change sensitivity from the options. Start
 * subscribes to the sensor's DataUpdated event and sends a first reading; Get reads once and
 * disposes the sensor it found. The subclass's ToItem turns each report into an item, and any
 * exception while reading becomes a PROVIDER_ERROR. A missing sensor goes to onError with the
 * subclass's NotFoundCode, and Start then stays unsubscribed.
 */
using System;
using System.Linq;

using Windows7.Sensors;

using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;

namespace com.intel.context.providers.customwin7
{
    /// <summary>
    /// Selects a Windows sensor by type (and by id when SensorGUID is set) and how it reports.
    /// </summary>
    public class CustomSensorWin7Options : ProviderOptions
    {
        /// <summary>
        /// Sensor id in "N" form; when no sensor of the type has it, the first of the type is used.
        /// </summary>
        public string SensorGUID { get; set; }

        public Guid SensorType { get; set; }

        private PropertyKey _sensitivityKey;
        /// <summary>
        /// The value -1 means no sensitivity was set, so Apply leaves the sensor's change
        /// sensitivity alone; Apply sets any value from 0 up.
        /// </summary>
        private double _sensitivity = -1;

        /// <summary>
        /// Smallest change of the data field that raises a new report.
        /// </summary>
        public void SetSensitivity(PropertyKey dataField, double sensitivity)
        {
            _sensitivityKey = dataField;
            _sensitivity = sensitivity;
        }

        internal void Apply(Sensor sensor)
        {
            // ReportInterval, 1000 unless changed, becomes the sensor's report interval.
            sensor.ReportInterval = (uint)ReportInterval;
            if (_sensitivity >= 0)
            {
                sensor.SetChangeSensitivity(_sensitivityKey, _sensitivity);
            }
        }
    }

    /// <summary>
    /// A provider over one Windows sensor: every data report of the sensor becomes an item.
    /// </summary>
    public abstract class CustomSensorWin7Provider : IProvider
    {
        private Sensor _sensor;
        private IContextListener _listener;

        protected abstract ContextType Type { get; }

        protected abstract Guid DefaultSensorType { get; }

        protected abstract ErrorCode NotFoundCode { get; }

        protected abstract Item ToItem(SensorDataReport report);

        protected static int ReadInt(SensorDataReport report, PropertyKey key)
        {
            object value = report.GetDataField(key);
            // A missing data field reads as 0 here and as false in ReadBool, so a report that
            // leaves out a field yields a default value rather than an error.
            return value == null ? 0 : Convert.ToInt32(value);
        }

        protected static bool ReadBool(SensorDataReport report, PropertyKey key)
        {
            object value = report.GetDataField(key);
            return value != null && Convert.ToBoolean(value);
        }

        public ContextType getSupportedContextType()
        {
            return Type;
        }

        public void Start(IContextListener listener, IProviderOptions options)
        {
            _sensor = FindSensor(listener, options);
            if (_sensor != null)
            {
                // The listener is stored before the handler is hooked up, so OnDataUpdated has a
                // listener to report to from the first event on.
                _listener = listener;
                _sensor.DataUpdated += OnDataUpdated;
                // A first reading is sent at once, so the listener does not wait for the sensor's
                // first change.
                Report(listener, _sensor);
            }
        }

        public void Stop()
        {
            if (_sensor != null)
            {
                _sensor.DataUpdated -= OnDataUpdated;
                _sensor.Dispose();
                _sensor = null;
            }
        }

        public void Get(IContextListener listener, IProviderOptions options)
        {
            Sensor sensor = FindSensor(listener, options);
            if (sensor != null)
            {
                Report(listener, sensor);
                // The sensor found for a one-off reading is disposed right after the report, which
                // leaves the sensor held by Start untouched.
                sensor.Dispose();
            }
        }

        private Sensor FindSensor(IContextListener listener, IProviderOptions options)
        {
            CustomSensorWin7Options sensorOptions = options as CustomSensorWin7Options ?? new CustomSensorWin7Options();
            // Null options, or options of another class, become defaults. An empty SensorType then
            // selects the subclass's default sensor type.
            Guid sensorType = sensorOptions.SensorType == Guid.Empty ? DefaultSensorType : sensorOptions.SensorType;
            Sensor[] sensors = SensorManager.GetSensorsByTypeId(sensorType);
            // SensorId is compared in "N" form, 32 hex digits without hyphens, ignoring case. A
            // null or unmatched SensorGUID falls back to the first sensor of the type.
            Sensor sensor = sensors.FirstOrDefault(s => string.Equals(s.SensorId.ToString("N"), sensorOptions.SensorGUID, StringComparison.OrdinalIgnoreCase))
                ?? sensors.FirstOrDefault();
            if (sensor == null)
            {
                listener.onError(new ContextError { ContextType = Type, Code = NotFoundCode, Message = Type.ShortName + " sensor not found" });
                return null;
            }
            sensorOptions.Apply(sensor);
            return sensor;
        }

        private void OnDataUpdated(Sensor sender, EventArgs e)
        {
            // The field is read once, so the null check and the call use the same listener.
            IContextListener listener = _listener;
            if (listener != null)
            {
                Report(listener, sender);
            }
        }

        private void Report(IContextListener listener, Sensor sensor)
        {
            try
            {
                SensorDataReport report = sensor.GetDataReport();
                // A null report sends nothing, neither an item nor an error.
                if (report != null)
                {
                    Item item = ToItem(report);
                    item.ContextType = Type;
                    listener.onSuccess(item);
                }
            }
            catch (Exception e)
            {
                listener.onError(new ContextError { ContextType = Type, Code = ErrorCode.PROVIDER_ERROR, Message = e.Message });
            }
        }
    }
}
