// Stand-in for System.Management (WMI): the WQL queries, objects and methods the agent uses, answered from the host model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        internal readonly Dictionary<string, PropertyData> Items = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName] =>
            Items.TryGetValue(propertyName, out var p) ? p : throw new ManagementException("Not found ");

        public IEnumerator GetEnumerator() => Items.Values.GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal string ClassName;
        internal string Key;

        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName] => Properties[propertyName].Value;

        public object GetPropertyValue(string propertyName) => this[propertyName];

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject() { }

        /// <summary>A WMI object path such as Win32_ComputerSystem.Name='PC1'.</summary>
        public ManagementObject(string path)
        {
            var m = Regex.Match(path, @"^(?:.*:)?(\w+)\.(\w+)\s*=\s*[""'](.*)[""']$");
            if (!m.Success)
                throw new ManagementException("Invalid object path ");
            ClassName = m.Groups[1].Value;
            Key = m.Groups[3].Value;
            Properties.Items[m.Groups[2].Value] = new PropertyData(m.Groups[2].Value, Key);
        }

        public void Get()
        {
            var found = Wmi.Instances(ClassName).FirstOrDefault(o => string.Equals(o.Key, Key, StringComparison.OrdinalIgnoreCase))
                ?? throw new ManagementException("Not found ");
            foreach (var p in found.Properties.Items.Values)
                Properties.Items[p.Name] = p;
        }

        public object InvokeMethod(string methodName, object[] args) => Wmi.Invoke(this, methodName, args);

        public void Delete() => Wmi.Invoke(this, "Delete", null);
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public ManagementObjectSearcher(SelectQuery query) { _query = query.QueryString; }

        /// <summary>Runs SELECT props|* FROM class [WHERE prop = 'value' [AND ...]].</summary>
        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(_query.Trim(), @"^select\s+(.+?)\s+from\s+(\w+)(?:\s+where\s+(.+))?$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException("Invalid query ");
            var conditions = new List<(string, string)>();
            if (m.Groups[3].Success)
                foreach (var c in Regex.Split(m.Groups[3].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    var cm = Regex.Match(c.Trim(), @"^(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+))$");
                    if (!cm.Success)
                        throw new ManagementException("Invalid query ");
                    conditions.Add((cm.Groups[1].Value, cm.Groups[2].Success ? cm.Groups[2].Value : cm.Groups[3].Success ? cm.Groups[3].Value : cm.Groups[4].Value));
                }
            var selected = m.Groups[1].Value.Trim() == "*" ? null : m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToList();
            var result = new List<ManagementObject>();
            foreach (var o in Wmi.Instances(m.Groups[2].Value))
            {
                if (!conditions.All(c => o.Properties.Items.TryGetValue(c.Item1, out var p)
                        && string.Equals(Convert.ToString(p.Value), c.Item2, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (selected != null)
                    foreach (var name in o.Properties.Items.Keys.ToList())
                        if (!selected.Contains(name, StringComparer.OrdinalIgnoreCase))
                            o.Properties.Items.Remove(name);
                result.Add(o);
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose() { }
    }

    /// <summary>The WMI classes of the model: instances and methods.</summary>
    internal static class Wmi
    {
        private static ManagementObject Make(string cls, string key, params (string, object)[] props)
        {
            var o = new ManagementObject { ClassName = cls, Key = key };
            foreach (var (n, v) in props)
                o.Properties.Items[n] = new PropertyData(n, v);
            return o;
        }

        internal static List<ManagementObject> Instances(string cls)
        {
            lock (HostModel.Sync)
            {
                var h = HostModel.Current;
                switch (cls.ToLowerInvariant())
                {
                    case "win32_service":
                        return h.Services.Select(s => Make("Win32_Service", s.Name, ("Name", s.Name), ("DisplayName", s.DisplayName),
                            ("StartName", s.StartName), ("State", ServiceState(s) ? "Running" : "Stopped"), ("Started", ServiceState(s)))).ToList();
                    case "win32_computersystem":
                        var console = h.Sessions.OrderBy(s => s.Id).FirstOrDefault();
                        return new List<ManagementObject> { Make(cls, Environment.MachineName, ("Name", Environment.MachineName),
                            ("UserName", console == null ? null : console.Domain + "\\" + console.UserName),
                            ("DomainRole", (ushort)h.DomainRole), ("PartOfDomain", h.Domain.Joined), ("Domain", h.Domain.Joined ? h.Domain.DnsName : "WORKGROUP")) };
                    case "win32_operatingsystem":
                        return new List<ManagementObject> { Make(cls, h.OsCaption, ("Caption", h.OsCaption), ("CSName", Environment.MachineName)) };
                    case "win32_process":
                        return h.Sessions.SelectMany(s => s.Processes.Select(p => Make("Win32_Process", p.ProcessId.ToString(), ("Name", p.Name),
                            ("ProcessId", p.ProcessId), ("SessionId", s.Id), ("CommandLine", p.CommandLine)))).ToList();
                    case "win32_userprofile":
                        return h.Profiles.Select(p => Make("Win32_UserProfile", h.SidOf(p), ("SID", h.SidOf(p)), ("LocalPath", p.LocalPath),
                            ("Loaded", h.Sessions.Any(s => h.SidOf(s) == h.SidOf(p))))).ToList();
                    default:
                        throw new ManagementException("Invalid class ");
                }
            }
        }

        internal static bool ServiceState(ServiceEntry s) => System.ServiceProcess.ServiceController.IsRunning(s);

        internal static object Invoke(ManagementObject o, string method, object[] args)
        {
            object result = null;
            switch ((o.ClassName + "." + method).ToLowerInvariant())
            {
                case "win32_service.change":
                    // Win32_Service.Change: DisplayName, PathName, ServiceType, ErrorControl, StartMode, DesktopInteract, StartName, StartPassword, ...
                    HostModel.Update(h =>
                    {
                        var service = h.Services.FirstOrDefault(s => string.Equals(s.Name, o.Key, StringComparison.OrdinalIgnoreCase));
                        result = service == null ? 5u : 0u;
                        if (service == null)
                            return;
                        if (args.Length > 0 && args[0] != null) service.DisplayName = args[0].ToString();
                        if (args.Length > 6 && args[6] != null) service.StartName = args[6].ToString();
                        if (args.Length > 7 && args[7] != null) service.Password = args[7].ToString();
                    });
                    return result;
                case "win32_process.getowner":
                    lock (HostModel.Sync)
                    {
                        var session = HostModel.Current.Sessions.FirstOrDefault(s => s.Processes.Any(p => p.ProcessId.ToString() == o.Key));
                        if (session == null)
                            return 2u;
                        args[0] = session.UserName;
                        args[1] = session.Domain;
                        return 0u;
                    }
                case "win32_userprofile.delete":
                    HostModel.Update(h =>
                    {
                        var profile = h.Profiles.FirstOrDefault(p => h.SidOf(p) == o.Key) ?? throw new ManagementException("Not found ");
                        if (h.Sessions.Any(s => h.SidOf(s) == o.Key))
                            throw new ManagementException("The process cannot access the file because it is being used by another process. ");
                        h.Profiles.Remove(profile);
                        if (System.IO.Directory.Exists(profile.LocalPath))
                            System.IO.Directory.Delete(profile.LocalPath, true);
                    });
                    return 0u;
                default:
                    throw new ManagementException("Invalid method ");
            }
        }
    }
}
