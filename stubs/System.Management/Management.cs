// Stand-in for Windows' System.Management (WMI), which Mono does not implement. Win32_Processor,
// Win32_ComputerSystem and Win32_Process come from this machine; every other class is the file
// wmi/<Class>.json under STANDIN_HOST_DIR, a JSON array of instances, which Put and WmiSetBrightness
// write back.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementPath
    {
        public string ClassName { get; internal set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ManagementPath ClassPath { get; } = new ManagementPath();

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
            set { Properties[propertyName] = value; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private static readonly Regex PathPattern = new Regex(@"^(?:.*:)?(\w+)\.(\w+)='(.*)'$");
        private readonly string _keyName;
        private readonly string _keyValue;

        internal ManagementObject(string className, Dictionary<string, object> properties)
        {
            ClassPath.ClassName = className;
            Properties = properties;
        }

        /// <summary>
        /// A path such as Class.Key='value', with an optional namespace before a colon.
        /// </summary>
        public ManagementObject(string path)
        {
            Match match = PathPattern.Match(path);
            if (!match.Success)
            {
                throw new ManagementException("Invalid object path: " + path);
            }
            ClassPath.ClassName = match.Groups[1].Value;
            _keyName = match.Groups[2].Value;
            _keyValue = match.Groups[3].Value.Replace(@"\\", @"\");
            this[_keyName] = _keyValue;
        }

        public void Get()
        {
            ManagementObject found = HostClasses.Instances(ClassPath.ClassName).FirstOrDefault(instance => Equals(instance.Properties[_keyName]?.ToString(), _keyValue));
            if (found == null)
            {
                throw new ManagementException("Not found");
            }
            Properties = found.Properties;
        }

        /// <summary>
        /// Writes this instance to its class, replacing the one with the same key.
        /// </summary>
        public void Put()
        {
            HostClasses.Write(ClassPath.ClassName, instances =>
            {
                instances.RemoveAll(instance => Equals(instance.Properties[_keyName]?.ToString(), _keyValue));
                instances.Add(this);
            });
        }

        /// <summary>
        /// WmiSetBrightness(Timeout, Brightness) sets the brightness of the monitor with this
        /// InstanceName.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            // In this stub only this one class and method are handled and the Timeout in args[0]
            // is ignored; args[1] is written at once as CurrentBrightness of every matching
            // monitor.
            if (ClassPath.ClassName != "WmiMonitorBrightnessMethods" || methodName != "WmiSetBrightness")
            {
                throw new ManagementException("Method not supported: " + ClassPath.ClassName + "." + methodName);
            }
            HostClasses.Write("WmiMonitorBrightness", instances =>
            {
                foreach (ManagementObject monitor in instances.Where(monitor => Equals(monitor.Properties["InstanceName"], Properties["InstanceName"])))
                {
                    monitor["CurrentBrightness"] = Convert.ToInt32(args[1]);
                }
            });
            return null;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex SelectPattern = new Regex(@"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
        private readonly string _className;

        public ManagementObjectSearcher(string queryString) : this("root\\CIMV2", queryString)
        {
        }

        /// <summary>
        /// SELECT properties FROM Class, without a WHERE clause.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            Match match = SelectPattern.Match(queryString);
            if (!match.Success)
            {
                throw new ManagementException("Query not supported: " + queryString);
            }
            // The scope and the selected property list are ignored in this stub: Get returns every
            // stored property of every instance, unlike WMI, which uses the given namespace and
            // returns only the selected properties.
            _className = match.Groups[2].Value;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(HostClasses.Instances(_className));
        }

        public void Dispose()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Either creation and deletion events of Win32_Process instances with one name, found by
    /// looking at the processes every WITHIN seconds, or the instances of an event class, each
    /// raised once when it is added to the class's file.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private static readonly Regex EventPattern = new Regex(@"^SELECT \* FROM __InstanceOperationEvent WITHIN (\d+) WHERE TargetInstance ISA 'Win32_Process' AND TargetInstance.Name = '((?:[^'\\]|\\.)*)'$");
        private static readonly Regex EventClassPattern = new Regex(@"^SELECT \* FROM (\w+)$");
        private readonly int _seconds = 1;
        private readonly string _name;
        private readonly string _eventClass;
        private Timer _timer;
        private HashSet<string> _running;
        private int _eventsSeen;

        public ManagementEventWatcher(string scope, string query)
        {
            // This stub accepts only these two exact query texts and ignores the scope, unlike
            // WMI, which takes any WQL event query in the given namespace; the
            // __InstanceOperationEvent form here raises creation and deletion events only, never
            // modification events.
            Match match = EventPattern.Match(query);
            Match classMatch = EventClassPattern.Match(query);
            if (match.Success)
            {
                _seconds = int.Parse(match.Groups[1].Value);
                _name = Regex.Unescape(match.Groups[2].Value);
            }
            else if (classMatch.Success)
            {
                _eventClass = classMatch.Groups[1].Value;
            }
            else
            {
                throw new ManagementException("Event query not supported: " + query);
            }
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            if (_eventClass != null)
            {
                _eventsSeen = HostClasses.Instances(_eventClass).Count;
            }
            else
            {
                _running = Processes();
            }
            _timer = new Timer(Poll, null, _seconds * 1000, _seconds * 1000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private HashSet<string> Processes()
        {
            return new HashSet<string>(HostClasses.Processes().Where(process => Equals(process.Properties["Name"], _name)).Select(process => process.Properties["ProcessId"].ToString()));
        }

        private void Poll(object state)
        {
            try
            {
                PollOnce();
            }
            catch (Exception)
            {
                // A file being written, or a process gone while it was read: looked at again next time.
            }
        }

        private void PollOnce()
        {
            if (_eventClass != null)
            {
                List<ManagementObject> events = HostClasses.Instances(_eventClass);
                foreach (ManagementObject newEvent in events.Skip(_eventsSeen))
                {
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                }
                _eventsSeen = events.Count;
                return;
            }
            HashSet<string> running = Processes();
            foreach (string id in running.Except(_running))
            {
                Raise("__InstanceCreationEvent", id);
            }
            foreach (string id in _running.Except(running))
            {
                Raise("__InstanceDeletionEvent", id);
            }
            _running = running;
        }

        private void Raise(string eventClass, string processId)
        {
            // The TargetInstance built here holds only Name and ProcessId, unlike WMI, where it
            // carries every Win32_Process property.
            var target = new ManagementBaseObject();
            target["Name"] = _name;
            target["ProcessId"] = uint.Parse(processId);
            var newEvent = new ManagementBaseObject();
            newEvent.ClassPath.ClassName = eventClass;
            newEvent["TargetInstance"] = target;
            EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
        }
    }

    internal static class HostClasses
    {
        private static readonly object FileLock = new object();

        private static string File(string className)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("STANDIN_HOST_DIR") ?? ".", "wmi", className + ".json");
        }

        internal static List<ManagementObject> Instances(string className)
        {
            // These three classes give only one or two properties per instance in this stub
            // (Win32_Processor Name, Win32_ComputerSystem UserName, Win32_Process Name and
            // ProcessId), unlike WMI, which fills every property of the class; Win32_Processor
            // also gives one instance per model name line of /proc/cpuinfo, that is per logical
            // processor, where WMI gives one per physical processor.
            switch (className)
            {
                case "Win32_Processor":
                    return IO.File.ReadAllLines("/proc/cpuinfo").Where(line => line.StartsWith("model name"))
                        .Select(line => Instance(className, "Name", line.Substring(line.IndexOf(':') + 1).Trim())).ToList();
                case "Win32_ComputerSystem":
                    return new List<ManagementObject> { Instance(className, "UserName", Environment.MachineName + "\\" + (Environment.GetEnvironmentVariable("SUDO_USER") ?? Environment.UserName)) };
                case "Win32_Process":
                    return Processes();
            }
            lock (FileLock)
            {
                string file = File(className);
                if (!IO.File.Exists(file))
                {
                    return new List<ManagementObject>();
                }
                return JArray.Parse(IO.File.ReadAllText(file)).Select(instance => new ManagementObject(className, instance.ToObject<Dictionary<string, object>>())).ToList();
            }
        }

        internal static void Write(string className, Action<List<ManagementObject>> change)
        {
            lock (FileLock)
            {
                List<ManagementObject> instances = Instances(className);
                change(instances);
                Directory.CreateDirectory(Path.GetDirectoryName(File(className)));
                IO.File.WriteAllText(File(className), JsonConvert.SerializeObject(instances.Select(instance => instance.Properties), Formatting.Indented));
            }
        }

        /// <summary>
        /// A process's Name is its command name.
        /// </summary>
        internal static List<ManagementObject> Processes()
        {
            var processes = new List<ManagementObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                uint id;
                if (uint.TryParse(Path.GetFileName(folder), out id))
                {
                    try
                    {
                        ManagementObject process = Instance("Win32_Process", "Name", IO.File.ReadAllText(Path.Combine(folder, "comm")).Trim());
                        process["ProcessId"] = id;
                        processes.Add(process);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            return processes;
        }

        private static ManagementObject Instance(string className, string name, object value)
        {
            return new ManagementObject(className, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { name, value } });
        }
    }
}
