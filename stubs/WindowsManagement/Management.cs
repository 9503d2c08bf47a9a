// Stand-in for System.Management (WMI) on a machine without Windows: the members the tools call,
// answered by MachineFile from the machine file named by STANDIN_MACHINE and from /proc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WindowsManagement;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, null)
        {
        }

        /// <summary>
        /// The options are dropped here, so Username and Password never reach the connection;
        /// System.Management keeps them as the scope's Options and connects with them.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }

        public string Path { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>Only this machine can be reached: \\.\, \\localhost\ or its own name.</summary>
        public void Connect()
        {
            if (Path.StartsWith(@"\\"))
            {
                string host = Path.Substring(2).Split('\\')[0];
                if (host != "." && !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    throw new ManagementException("The RPC server is unavailable: " + host);
            }
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ObjectGetOptions
    {
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<KeyValuePair<string, object>> values)
        {
            properties = values.Select(v => new PropertyData(v.Key, v.Value)).ToList();
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData p = properties.FirstOrDefault(d => string.Equals(d.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (p == null)
                    throw new ManagementException("Not found");
                return p;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly string className;

        internal ManagementBaseObject(string className, List<KeyValuePair<string, object>> values)
        {
            this.className = className;
            Properties = new PropertyDataCollection(values);
        }

        public PropertyDataCollection Properties { get; internal set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        public override string ToString()
        {
            return @"\\" + Environment.MachineName + @"\root\cimv2:" + className;
        }

        /// <summary>
        /// Nothing is released here, while in System.Management, Dispose frees the wrapped WMI
        /// object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly ManagementScope scope;
        readonly ManagementPath path;

        internal ManagementObject(string className, List<KeyValuePair<string, object>> values) : base(className, values)
        {
        }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.Path, new List<KeyValuePair<string, object>>())
        {
            this.scope = scope;
            this.path = path;
        }

        /// <summary>Reads the instance that the path names by its key.</summary>
        public void Get()
        {
            if (!scope.IsConnected)
                scope.Connect();
            var values = new MachineFile().ByPath(path.Path);
            if (values == null)
                throw new ManagementException("Not found");
            Properties = new PropertyDataCollection(values);
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return objects.Cast<ManagementBaseObject>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope;
            Query = query;
        }

        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            if (!Scope.IsConnected)
                Scope.Connect();
            string className;
            var rows = new MachineFile().Query(Query.QueryString, out className);
            return new ManagementObjectCollection(rows.Select(row => new ManagementObject(className, row)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
