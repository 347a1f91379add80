// Stand-in for the Windows 7 sensor interop library (Windows7.Sensors), which no registry serves.
// Each sensor is a file in the folder "sensors" under STANDIN_HOST_DIR, named after its type
// (HumanProximity, HumanApproach, Hinge, Lid; a second sensor of a type adds ".2"), holding one
// "DATA_FIELD=value" line per data field. A change of the file raises the sensor's DataUpdated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Windows7.Sensors
{
    public struct PropertyKey
    {
        internal PropertyKey(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class SensorPropertyKeys
    {
        public static readonly PropertyKey SENSOR_DATA_TYPE_HUMAN_PRESENCE = new PropertyKey("SENSOR_DATA_TYPE_HUMAN_PRESENCE");
        public static readonly PropertyKey SENSOR_DATA_TYPE_PRESENCE_FUSION = new PropertyKey("SENSOR_DATA_TYPE_PRESENCE_FUSION");
        public static readonly PropertyKey SENSOR_DATA_TYPE_PRESENCE_CONFIDENCE = new PropertyKey("SENSOR_DATA_TYPE_PRESENCE_CONFIDENCE");
        public static readonly PropertyKey SENSOR_DATA_TYPE_WAKE_CAPABLE = new PropertyKey("SENSOR_DATA_TYPE_WAKE_CAPABLE");
        public static readonly PropertyKey SENSOR_DATA_TYPE_WAKE_EVENT = new PropertyKey("SENSOR_DATA_TYPE_WAKE_EVENT");
        public static readonly PropertyKey SENSOR_DATA_TYPE_HUMAN_APPROACH = new PropertyKey("SENSOR_DATA_TYPE_HUMAN_APPROACH");
        public static readonly PropertyKey SENSOR_DATA_TYPE_HINGE_ANGLE = new PropertyKey("SENSOR_DATA_TYPE_HINGE_ANGLE");
        public static readonly PropertyKey SENSOR_DATA_TYPE_LID_MODE = new PropertyKey("SENSOR_DATA_TYPE_LID_MODE");
    }

    public static class SensorTypes
    {
        public static readonly Guid HumanProximity = TypeGuid("HumanProximity");
        public static readonly Guid HumanApproach = TypeGuid("HumanApproach");
        public static readonly Guid Hinge = TypeGuid("Hinge");
        public static readonly Guid Lid = TypeGuid("Lid");

        internal static readonly string[] Names = { "HumanProximity", "HumanApproach", "Hinge", "Lid" };

        /// <summary>
        /// Type GUIDs in this stub are MD5 hashes of the type names, and a sensor's SensorId is the
        /// hash of its file name, so they don't match the fixed type and sensor GUIDs that Windows
        /// uses.
        /// </summary>
        internal static Guid TypeGuid(string name)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
            }
        }
    }

    public static class SensorManager
    {
        public static Sensor[] GetSensorsByTypeId(Guid typeId)
        {
            string typeName = SensorTypes.Names.FirstOrDefault(name => SensorTypes.TypeGuid(name) == typeId);
            string folder = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_HOST_DIR") ?? ".", "sensors");
            if (typeName == null || !Directory.Exists(folder))
            {
                return new Sensor[0];
            }
            return Directory.GetFiles(folder)
                .Where(file => Path.GetFileName(file) == typeName || Path.GetFileName(file).StartsWith(typeName + "."))
                .OrderBy(file => file)
                .Select(file => new Sensor(file, typeId))
                .ToArray();
        }
    }

    public delegate void SensorDataUpdatedEventHandler(Sensor sender, EventArgs e);

    public class SensorDataReport
    {
        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public object GetDataField(PropertyKey key)
        {
            object value;
            return Values.TryGetValue(key.Name, out value) ? value : null;
        }

        internal static SensorDataReport Parse(string text)
        {
            var report = new SensorDataReport();
            foreach (string line in text.Split('\n'))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    string value = line.Substring(split + 1).Trim();
                    bool flag;
                    double number;
                    report.Values[line.Substring(0, split).Trim()] = bool.TryParse(value, out flag) ? flag
                        : double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ? number : value;
                }
            }
            return report;
        }
    }

    /// <summary>
    /// The sensor's event connection: events reach the sensor only while a sink is set.
    /// </summary>
    internal class SensorInterface
    {
        internal Sensor Sink;

        public void SetEventSink(object sink)
        {
            Sink = (Sensor)sink;
        }
    }

    public class Sensor : IDisposable
    {
        private readonly string _file;
        private readonly SensorInterface _iSensor = new SensorInterface();
        private readonly Dictionary<string, double> _sensitivity = new Dictionary<string, double>();
        private SensorDataUpdatedEventHandler _dataUpdated;
        private SensorDataReport _lastReport;
        private Timer _timer;

        internal Sensor(string file, Guid typeId)
        {
            _file = file;
            TypeId = typeId;
            SensorId = SensorTypes.TypeGuid(Path.GetFileName(file));
            _iSensor.SetEventSink(this);
        }

        public Guid SensorId { get; }

        public Guid TypeId { get; }

        /// <summary>
        /// Milliseconds between two looks at the sensor's data.
        /// </summary>
        public uint ReportInterval { get; set; } = 1000;

        public event SensorDataUpdatedEventHandler DataUpdated
        {
            add
            {
                lock (_sensitivity)
                {
                    _dataUpdated += value;
                    if (_timer == null)
                    {
                        _lastReport = GetDataReport();
                        _timer = new Timer(Poll, null, ReportInterval, ReportInterval);
                    }
                }
            }
            remove
            {
                lock (_sensitivity)
                {
                    _dataUpdated -= value;
                    if (_dataUpdated == null)
                    {
                        _timer?.Dispose();
                        _timer = null;
                    }
                }
            }
        }

        /// <summary>
        /// A change of the data field smaller than this raises no event.
        /// </summary>
        public void SetChangeSensitivity(PropertyKey dataField, double sensitivity)
        {
            lock (_sensitivity)
            {
                _sensitivity[dataField.Name] = sensitivity;
            }
        }

        /// <summary>
        /// Null when the sensor's file can't be read.
        /// </summary>
        public SensorDataReport GetDataReport()
        {
            try
            {
                return SensorDataReport.Parse(File.ReadAllText(_file));
            }
            catch (IOException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            lock (_sensitivity)
            {
                _dataUpdated = null;
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Poll(object state)
        {
            SensorDataUpdatedEventHandler handler;
            lock (_sensitivity)
            {
                SensorDataReport report = GetDataReport();
                if (report == null || !Changed(_lastReport, report))
                {
                    return;
                }
                _lastReport = report;
                handler = _iSensor.Sink == null ? null : _dataUpdated;
            }
            handler?.Invoke(this, EventArgs.Empty);
        }

        private bool Changed(SensorDataReport last, SensorDataReport report)
        {
            if (last == null || last.Values.Count != report.Values.Count)
            {
                return true;
            }
            foreach (var field in report.Values)
            {
                object before;
                double sensitivity;
                if (!last.Values.TryGetValue(field.Key, out before))
                {
                    return true;
                }
                if (field.Value is double && before is double && _sensitivity.TryGetValue(field.Key, out sensitivity))
                {
                    if (Math.Abs((double)field.Value - (double)before) >= sensitivity)
                    {
                        return true;
                    }
                }
                else if (!field.Value.Equals(before))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
