// Stand-in for WMI through System.Management, which Mono leaves unimplemented: only the members the
// library calls, answering Win32_OperatingSystem and Win32_PhysicalMemory from this machine.
// Built by stubs/setup.sh, delay-signed with the public key of Mono's copy so the library binds to it.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementBaseObject : Component
    {
        readonly Dictionary<string, object> values;
        internal ManagementBaseObject(Dictionary<string, object> values) { this.values = values; }
        /// <summary>
        /// A property the object lacks gives null in this stub, unlike System.Management, whose
        /// indexer throws a ManagementException for a property that is not found.
        /// </summary>
        public object this[string propertyName] { get { object value; return values.TryGetValue(propertyName, out value) ? value : null; } }
        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> values) : base(values) { }
    }

    public class ManagementClass : ManagementObject
    {
        readonly string className;
        public ManagementClass(string path) : base(new Dictionary<string, object>()) { className = path; }
        public ManagementObjectCollection GetInstances() { return new ManagementObjectCollection(className); }
    }

    public class ManagementObjectSearcher : Component
    {
        readonly string query;
        public ManagementObjectSearcher(string queryString) { query = queryString; }
        // Only "select * from <class>" queries.
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(query.Split(' ').Last()); }
    }

    public class PropertyDataCollection
    {
        readonly ManagementBaseObject owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }
        public PropertyData this[string propertyName] { get { return new PropertyData(owner[propertyName]); } }
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public class ManagementObjectCollection : IDisposable
    {
        readonly List<ManagementBaseObject> objects = new List<ManagementBaseObject>();

        internal ManagementObjectCollection(string className)
        {
            var properties = new Dictionary<string, object>();
            if (className == "Win32_OperatingSystem")
            {
                var prettyName = File.ReadAllLines("/etc/os-release").First(line => line.StartsWith("PRETTY_NAME="));
                properties["Caption"] = prettyName.Substring("PRETTY_NAME=".Length).Trim('"');
                properties["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            }
            else if (className == "Win32_PhysicalMemory")
            {
                // One module holding all of MemTotal, which /proc/meminfo gives in kB.
                var memTotal = File.ReadAllLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
                properties["Capacity"] = ulong.Parse(memTotal.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }
            else
                throw new NotSupportedException("Not served by this stand-in: " + className);
            objects.Add(new ManagementObject(properties));
        }

        public void Dispose() { }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(objects.GetEnumerator()); }

        public class ManagementObjectEnumerator : IDisposable
        {
            List<ManagementBaseObject>.Enumerator inner;
            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator inner) { this.inner = inner; }
            public ManagementBaseObject Current { get { return inner.Current; } }
            public bool MoveNext() { return inner.MoveNext(); }
            public void Dispose() { }
        }
    }
}
