// Stand-in for System.Diagnostics.Eventing.Reader: the model's Security log (watched in-process and, through the model file, across processes) and export of a Mono event log.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogQuery
    {
        private readonly int[] _ids;
        private readonly (string Name, string Value)[] _data;

        /// <summary>Understands "*" and the XPath form *[System[(EventID=n or ...)]] and EventData[Data[@Name='X'] and (Data='Y')].</summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            _ids = Regex.Matches(query ?? "", @"EventID\s*=\s*(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            _data = Regex.Matches(query ?? "", @"Data\[@Name='(\w+)'\]\s+and\s+\(Data='([^']*)'\)").Cast<Match>()
                .Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToArray();
        }

        public string Path { get; }

        internal bool Matches(int id, Func<string, string> data) =>
            (_ids.Length == 0 || _ids.Contains(id)) && _data.All(d => string.Equals(data(d.Name), d.Value, StringComparison.OrdinalIgnoreCase));
    }

    public class EventRecord
    {
        internal readonly Dictionary<string, object> Data = new Dictionary<string, object>();

        public int Id { get; internal set; }
    }

    public class EventLogRecord : EventRecord
    {
        internal EventLogRecord(SecurityRecord r)
        {
            Id = r.EventId;
            Data["TargetUserName"] = r.TargetUserName;
            Data["TargetDomainName"] = r.TargetDomainName;
            // A logon (4624) names its account TargetUserSid and gives its type; the account events name it TargetSid.
            Data[r.EventId == 4624 ? "TargetUserSid" : "TargetSid"] = new SecurityIdentifier(r.TargetSid);
            if (r.EventId == 4624)
                Data["LogonType"] = (uint)r.LogonType;
        }

        /// <summary>Selects Event/EventData/Data[@Name='X'] or Event/System/EventID.</summary>
        public IList<object> GetPropertyValues(EventLogPropertySelector propertySelector) =>
            propertySelector.Paths.Select(p =>
            {
                var m = Regex.Match(p, @"Data\[@Name='(\w+)'\]");
                if (m.Success)
                    return Data.TryGetValue(m.Groups[1].Value, out var v) ? v : null;
                return p.EndsWith("EventID") ? (object)(ushort)Id : null;
            }).ToList();
    }

    public class EventLogPropertySelector : IDisposable
    {
        internal readonly string[] Paths;

        public EventLogPropertySelector(IEnumerable<string> propertyQueries) { Paths = propertyQueries.ToArray(); }

        public void Dispose() { }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record) { EventRecord = record; }
        public EventRecord EventRecord { get; }
    }

    public class EventLogWatcher : IDisposable
    {
        private static readonly List<EventLogWatcher> Active = new List<EventLogWatcher>();
        private readonly EventLogQuery _query;
        private long _last;
        private DateTime _fileTime;
        private Timer _timer;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            if (!string.Equals(eventQuery.Path, "Security", StringComparison.OrdinalIgnoreCase))
                throw new EventLogNotFoundException("The specified channel could not be found.");
            _query = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get => _timer != null;
            set
            {
                lock (Active)
                {
                    if (value == Enabled)
                        return;
                    if (value)
                    {
                        lock (HostModel.Sync)
                            _last = HostModel.Current.SecurityLog.Select(r => r.RecordId).DefaultIfEmpty(0).Max();
                        _fileTime = ModelFileTime();
                        Active.Add(this);
                        _timer = new Timer(_ => PollFile(), null, 1000, 1000);
                    }
                    else
                    {
                        Active.Remove(this);
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }
        }

        /// <summary>Called after the model's Security log got a record in this process.</summary>
        internal static void NotifyAll()
        {
            List<SecurityRecord> records;
            lock (HostModel.Sync)
                records = HostModel.Current.SecurityLog.ToList();
            lock (Active)
                foreach (var w in Active.ToList())
                    ThreadPool.QueueUserWorkItem(_ => w.Deliver(records));
        }

        private static string ModelFile => Environment.GetEnvironmentVariable("TELMEVO_HOST_MODEL");

        private static DateTime ModelFileTime() => File.Exists(ModelFile) ? File.GetLastWriteTimeUtc(ModelFile) : DateTime.MinValue;

        /// <summary>Picks up records another process wrote into the model file.</summary>
        private void PollFile()
        {
            var t = ModelFileTime();
            if (t == _fileTime)
                return;
            _fileTime = t;
            try
            {
                string text;
                using (var s = new FileStream(ModelFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(s))
                    text = r.ReadToEnd();
                Deliver(JObject.Parse(text)["SecurityLog"]?.ToObject<List<SecurityRecord>>() ?? new List<SecurityRecord>());
            }
            catch (Exception)
            {
                _fileTime = DateTime.MinValue;
            }
        }

        private void Deliver(List<SecurityRecord> records)
        {
            lock (this)
            {
                foreach (var r in records.Where(r => r.RecordId > _last).OrderBy(r => r.RecordId))
                {
                    _last = r.RecordId;
                    var record = new EventLogRecord(r);
                    if (Enabled && _query.Matches(r.EventId, n => record.Data.TryGetValue(n, out var v) ? v?.ToString() : null))
                        EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record));
                }
            }
        }

        public void Dispose() => Enabled = false;
    }

    public class EventLogSession : IDisposable
    {
        /// <summary>Exports the entries of a Mono event log (MONO_EVENTLOG_TYPE=local:...) as event XML.</summary>
        public void ExportLogAndMessages(string path, PathType pathType, string query, string targetFilePath, bool tolerateQueryErrors, CultureInfo targetCultureInfo)
        {
            if (!EventLog.Exists(path))
                throw new EventLogNotFoundException("The specified channel could not be found.");
            if (File.Exists(targetFilePath))
                throw new EventLogException("The file exists.");
            var q = new EventLogQuery(path, pathType, query);
            var events = new XElement("Events");
            using (var log = new EventLog(path))
                foreach (EventLogEntry e in log.Entries)
                    if (q.Matches((int)e.InstanceId, n => null))
                        events.Add(new XElement("Event",
                            new XElement("System",
                                new XElement("Provider", new XAttribute("Name", e.Source)),
                                new XElement("EventID", e.InstanceId),
                                new XElement("Level", e.EntryType),
                                new XElement("TimeCreated", new XAttribute("SystemTime", e.TimeGenerated.ToUniversalTime().ToString("o"))),
                                new XElement("EventRecordID", e.Index),
                                new XElement("Channel", path),
                                new XElement("Computer", e.MachineName)),
                            new XElement("RenderingInfo", new XAttribute("Culture", targetCultureInfo.Name),
                                new XElement("Message", e.Message))));
            events.Save(targetFilePath);
        }

        public void Dispose() { }
    }
}
