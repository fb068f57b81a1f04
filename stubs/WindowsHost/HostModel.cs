// Stand-in: the Windows host's state, a domain as its domain controller holds it and this machine's local accounts (SAM), kept in the JSON file named by TELMEVO_HOST_MODEL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WindowsHost
{
    /// <summary>An error as the directory or the account store reports it: HRESULT, LDAP result code and AD's extended text.</summary>
    public class HostError : Exception
    {
        public int Ldap { get; }
        public string Extended { get; }

        public HostError(uint hresult, int ldap, string message, string extended = null) : base(message)
        {
            HResult = (int)hresult;
            Ldap = ldap;
            Extended = extended ?? $"{hresult & 0xFFFF:X8}: {message}";
        }

        public static HostError ObjectExists() => new HostError(0x80071392, 68, "The object already exists.", "00002071: UpdErr: DSID-0305038D, problem 6005 (ENTRY_EXISTS), data 0\n");
        public static HostError AccountExists() => new HostError(0x800708B0, 68, "The account already exists.", "00000524: UpdErr: DSID-031A11E2, problem 6005 (ENTRY_EXISTS), data 0\n");
        public static HostError NoObject(string best) => new HostError(0x80072030, 32, "There is no such object on the server.", $"0000208D: NameErr: DSID-03100241, problem 2001 (NO_OBJECT), data 0, best match of:\n\t'{best}'\n");
        public static HostError Unwilling() => new HostError(0x80072035, 53, "The server is unwilling to process the request.", "0000209A: SvcErr: DSID-031A1254, problem 5003 (WILL_NOT_PERFORM), data 0\n");
        public static HostError Password() => new HostError(0x800708C5, 19, "The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.", "0000052D: AtrErr: DSID-03191083, #1:\n\t0: 0000052D: DSID-03191083, problem 1005 (CONSTRAINT_ATT_TYPE), data 0, Att 9005a (unicodePwd)\n");
        public static HostError Denied() => new HostError(0x80070005, 50, "Access is denied.", "00000005: SecErr: DSID-03152857, problem 4003 (INSUFF_ACCESS_RIGHTS), data 0\n");
        public static HostError NotLeaf() => new HostError(0x80072015, 66, "The operation cannot be performed because child objects exist. This operation can only be performed on a leaf object.");
        public static HostError ServerDown() => new HostError(0x8007203A, 81, "The server is not operational.");
        public static HostError ValueExists() => new HostError(0x8007200D, 20, "The specified directory service attribute or value already exists.");
        public static HostError NoValue() => new HostError(0x8007200A, 16, "The specified directory service attribute or value does not exist.");
        public static HostError AlreadyMember() => new HostError(0x80070562, 20, "The specified account name is already a member of the group.");
        public static HostError NotMember() => new HostError(0x80070561, 16, "The specified account name is not a member of the group.");
        public static HostError NoUser() => new HostError(0x800708AD, 32, "The user name could not be found.");
        public static HostError NoGroup() => new HostError(0x800708AC, 32, "The group name could not be found.");
        public static HostError BuiltIn() => new HostError(0x8007055B, 53, "Cannot perform this operation on built-in accounts.");
        public static HostError NoProperty() => new HostError(0x8000500D, 16, "The directory property cannot be found in the cache.");
    }

    /// <summary>One directory object: its DN and its attributes, typed as AD gives them (byte[], int, long FILETIME, string).</summary>
    public class DirObject
    {
        public string Dn { get; set; }
        public Dictionary<string, List<object>> A { get; set; } = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public object this[string name] => A.TryGetValue(name, out var l) && l.Count > 0 ? l[0] : null;
        [JsonIgnore] public Guid Guid => new Guid((byte[])this["objectGUID"]);
        [JsonIgnore] public string Sid => this["objectSid"] is byte[] b ? new SecurityIdentifier(b, 0).Value : null;
        [JsonIgnore] public string Sam => this["sAMAccountName"] as string;
        [JsonIgnore] public bool IsUser => Is("user") && !Is("computer");
        public bool Is(string cls) => A.TryGetValue("objectClass", out var l) && l.Any(c => cls.Equals(c as string, StringComparison.OrdinalIgnoreCase));
        public long L(string name) => this[name] == null ? 0 : Convert.ToInt64(this[name]);
        public int I(string name) => this[name] == null ? 0 : Convert.ToInt32(this[name]);
        public void Set(string name, object value) { if (value == null) A.Remove(name); else A[name] = new List<object> { value }; }
    }

    public class DomainData
    {
        public bool Joined { get; set; } = true;
        public string DnsName { get; set; }
        public string NetBiosName { get; set; }
        /// <summary>Host name of the domain controller (its computer object sits in OU=Domain Controllers).</summary>
        public string DcName { get; set; }
        public string Sid { get; set; }
        public int NextRid { get; set; } = 1100;
        public long Usn { get; set; } = 12000;
        public List<DirObject> Objects { get; set; } = new List<DirObject>();
        [JsonIgnore] public string NC => string.Join(",", DnsName.Split('.').Select(p => "DC=" + p));
        [JsonIgnore] public string DcHost => DcName + "." + DnsName;
    }

    public class LocalUser
    {
        public string Name { get; set; }
        public string FullName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Sid { get; set; }
        /// <summary>UF_* flags: 0x2 disabled, 0x40 cannot change password, 0x200 normal account, 0x10000 password never expires.</summary>
        public int Flags { get; set; } = 0x201;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string Password { get; set; }
        public string PasswordHash { get; set; }
        public List<string> History { get; set; } = new List<string>();
        public DateTime? PasswordLastSet { get; set; }
        public bool MustChange { get; set; }
        public DateTime? AccountExpires { get; set; }
        public int BadPasswordCount { get; set; }
        public DateTime? LastBadPassword { get; set; }
        public DateTime? LockoutTime { get; set; }
        [JsonIgnore] public bool Enabled => (Flags & 2) == 0;
    }

    public class LocalGroup
    {
        public string Name { get; set; }
        public string Description { get; set; } = "";
        public string Sid { get; set; }
        /// <summary>Member SIDs (local accounts, domain accounts or well-known SIDs).</summary>
        public List<string> Members { get; set; } = new List<string>();
    }

    /// <summary>The local [System Access] policy, keys as secedit.exe exports them (ages in days, durations in minutes).</summary>
    public class LocalPolicy
    {
        public int MinimumPasswordAge { get; set; }
        public int MaximumPasswordAge { get; set; } = 42;
        public int MinimumPasswordLength { get; set; }
        public int PasswordComplexity { get; set; }
        public int PasswordHistorySize { get; set; }
        public int LockoutBadCount { get; set; }
        public int LockoutDuration { get; set; } = 30;
        public int ResetLockoutCount { get; set; } = 30;
    }

    public class LocalData
    {
        public string Sid { get; set; }
        public int NextRid { get; set; } = 1000;
        public LocalPolicy Policy { get; set; } = new LocalPolicy();
        public List<LocalUser> Users { get; set; } = new List<LocalUser>();
        public List<LocalGroup> Groups { get; set; } = new List<LocalGroup>();
    }

    /// <summary>An account resolved from a name or SID (for service and task logons).</summary>
    public class Account
    {
        public string Sid { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }
        public bool Enabled { get; set; }
        public bool IsLocal { get; set; }
        public bool IsGroup { get; set; }
    }

    public partial class HostModel
    {
        public static readonly object Sync = new object();
        private static HostModel current;
        private static DateTime stamp;
        private static int depth;
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace, Formatting = Formatting.Indented };
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>Open change-notification searches of this process: called with (dn, attributes) after each domain change.</summary>
        internal static readonly List<Action<string, Dictionary<string, List<object>>>> Watchers = new List<Action<string, Dictionary<string, List<object>>>>();
        /// <summary>The domain's objects as this process last read or wrote the file, as JSON by GUID: what differs at a reload was changed by another process.</summary>
        private static Dictionary<Guid, string> seen;
        /// <summary>Security-log events of the changes not yet saved: event id, target SID, name, domain and (4624) logon type.</summary>
        private readonly List<(int, string, string, string, int)> events = new List<(int, string, string, string, int)>();
        private readonly List<DirObject> changed = new List<DirObject>();

        public DomainData Domain { get; set; } = new DomainData();
        public LocalData Local { get; set; } = new LocalData();

        public static string FilePath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("TELMEVO_HOST_MODEL");
                return string.IsNullOrEmpty(p) ? Path.Combine(Path.GetTempPath(), "telmevo-host-model.json") : p;
            }
        }

        public static string MachineName => Environment.MachineName;
        [JsonIgnore] public string DomainDnsName => Domain.Joined ? Domain.DnsName : null;
        [JsonIgnore] public string DomainNetBiosName => Domain.Joined ? Domain.NetBiosName : null;

        /// <summary>The model, reloaded when another process changed the file.</summary>
        public static HostModel Current
        {
            get
            {
                lock (Sync)
                {
                    if (current == null || depth == 0 && File.Exists(FilePath) && File.GetLastWriteTimeUtc(FilePath) != stamp)
                        Load();
                    return current;
                }
            }
        }

        public static void Reload()
        {
            lock (Sync)
                Load();
        }

        internal static T Read<T>(Func<HostModel, T> read)
        {
            lock (Sync)
                return read(Current);
        }

        /// <summary>Runs one change under the in-process and the cross-process lock and saves it; a failed change is dropped.</summary>
        public static void Update(Action<HostModel> change)
        {
            lock (Sync)
            {
                HostModel m;
                FileStream gate = null;
                if (depth == 0)
                {
                    var dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                    Directory.CreateDirectory(dir);
                    gate = new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    for (int i = 0; ; i++)
                    {
                        try { gate.Lock(0, 1); break; }
                        catch (IOException) when (i < 500) { Thread.Sleep(20); }
                    }
                }
                try
                {
                    m = Current;
                    depth++;
                    try { change(m); }
                    catch { current = null; m.changed.Clear(); m.events.Clear(); throw; }
                    finally { depth--; }
                    m.Save();
                }
                finally
                {
                    gate?.Dispose();
                }
            }
        }

        /// <summary>Writes the whole model, then raises the Security-log events and domain change notifications of the changes made since the last save.</summary>
        public void Save()
        {
            lock (Sync)
            {
                var path = FilePath;
                var tmp = path + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Settings));
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
                stamp = File.GetLastWriteTimeUtc(path);
                current = this;
                seen = Snapshot(this);
                if (depth == 0)
                    Flush();
            }
        }

        partial void RaiseSecurityEvent(int eventId, string targetSid, string targetUserName, string targetDomainName, int logonType);

        partial void OnLoaded();

        private static void Load()
        {
            var path = FilePath;
            HostModel m = null;
            for (int i = 0; m == null; i++)
            {
                if (!File.Exists(path))
                {
                    m = FromSeed();
                    m.Save();
                    break;
                }
                try
                {
                    var st = File.GetLastWriteTimeUtc(path);
                    m = JsonConvert.DeserializeObject<HostModel>(File.ReadAllText(path), Settings);
                    m.Fix();
                    stamp = st;
                }
                catch (Exception) when (i < 20)
                {
                    m = null;
                    Thread.Sleep(50);
                }
            }
            current = m;
            var before = seen;
            seen = Snapshot(m);
            if (before != null)
            {
                // A domain controller notifies every change, whoever made it: the objects another process added, changed or deleted.
                foreach (var o in m.Domain.Objects.Where(o => o["objectGUID"] is byte[] && !(before.TryGetValue(o.Guid, out var json) && json == seen[o.Guid])))
                    m.changed.Add(o);
                foreach (var gone in before.Keys.Except(seen.Keys))
                    m.changed.Add(m.Tombstone(m.Fix(JsonConvert.DeserializeObject<DirObject>(before[gone]))));
                m.Flush();
            }
            m.OnLoaded();
        }

        private static Dictionary<Guid, string> Snapshot(HostModel m)
        {
            var d = new Dictionary<Guid, string>();
            foreach (var o in m.Domain.Objects.Where(o => o["objectGUID"] is byte[]))
                d[o.Guid] = JsonConvert.SerializeObject(o);
            return d;
        }

        private static HostModel FromSeed()
        {
            var asm = typeof(HostModel).Assembly;
            var all = new JObject();
            foreach (var n in asm.GetManifestResourceNames().Where(n => n.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && (n.StartsWith("seed") || n.Contains(".seed"))).OrderBy(n => n, StringComparer.Ordinal))
                using (var r = new StreamReader(asm.GetManifestResourceStream(n)))
                    all.Merge(JObject.Parse(r.ReadToEnd()));
            // "now", "now-38d", "now+2h", "now-5m": times relative to the moment the model is seeded.
            foreach (var v in all.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            {
                var t = Regex.Match((string)v.Value, @"^now(?:([+-]\d+)([dhm]))?$");
                if (t.Success)
                    v.Value = DateTime.UtcNow.AddMinutes(t.Groups[1].Success ? int.Parse(t.Groups[1].Value) * (t.Groups[2].Value == "d" ? 1440 : t.Groups[2].Value == "h" ? 60 : 1) : 0);
            }
            var m = all.ToObject<HostModel>(JsonSerializer.Create(Settings));
            m.Fix();
            m.Seed();
            return m;
        }

        private void Fix()
        {
            foreach (var o in Domain.Objects)
                Fix(o);
        }

        private DirObject Fix(DirObject o)
        {
            o.A = o.A.ToDictionary(k => k.Key, k => k.Value.Select(v => Typed(k.Key, v)).ToList(), StringComparer.OrdinalIgnoreCase);
            return o;
        }

        private void Seed()
        {
            // This machine is a member of the seeded domain, so the domain holds its computer account.
            if (Domain.Joined && !Domain.Objects.Any(o => o.Is("computer") && Eq(RdnValue(o.Dn), MachineName)))
                Domain.Objects.Add(new DirObject { Dn = $"CN={MachineName},CN=Computers,{Domain.NC}", A = { ["objectClass"] = new List<object> { "computer" }, ["dNSHostName"] = new List<object> { MachineName + "." + Domain.DnsName } } });
            foreach (var o in Domain.Objects)
            {
                string pw = o["unicodePwd"] as string;
                bool set = o["pwdLastSet"] != null;
                o.A.Remove("unicodePwd");
                Materialize(o);
                if (pw != null)
                    StorePassword(o, pw);
                if (pw != null && !set)
                    o.Set("pwdLastSet", Now);
            }
            string Full(string sid) => sid.StartsWith("S-") ? sid : Local.Sid + "-" + sid;
            foreach (var u in Local.Users)
            {
                u.Sid = Full(u.Sid);
                if (u.Password != null)
                    u.History.Insert(0, u.PasswordHash = Hash(u.Password));
                if (u.Password != null && u.PasswordLastSet == null)
                    u.PasswordLastSet = DateTime.UtcNow;
                u.Password = null;
            }
            foreach (var g in Local.Groups)
            {
                g.Sid = Full(g.Sid);
                g.Members = g.Members.Select(n => n.StartsWith("S-") ? n : ResolveAccount(n)?.Sid).Where(s => s != null).ToList();
            }
        }

        private void Flush()
        {
            var ev = events.ToList();
            events.Clear();
            foreach (var e in ev)
                RaiseSecurityEvent(e.Item1, e.Item2, e.Item3, e.Item4, e.Item5);
            var ch = changed.Distinct().ToList();
            changed.Clear();
            foreach (var o in ch)
            {
                if (!Domain.Objects.Contains(o) && o["isDeleted"] == null)
                    continue;
                var attrs = Domain.Objects.Contains(o) ? Attrs(o) : o.A;
                foreach (var w in Watchers.ToList())
                    w(o.Dn, attrs);
            }
        }

        // ---- attribute types and helpers ----

        private static readonly Dictionary<string, char> Types =
            ("objectGUID,objectSid,nTSecurityDescriptor:b;userAccountControl,primaryGroupID,groupType,badPwdCount,minPwdLength,lockoutThreshold,pwdProperties,pwdHistoryLength,sAMAccountType,instanceType:i;" +
             "pwdLastSet,accountExpires,lockoutTime,badPasswordTime,maxPwdAge,minPwdAge,lockoutDuration,lockoutObservationWindow,uSNChanged,uSNCreated,lastLogon:l")
            .Split(';').SelectMany(p => p.Split(':')[0].Split(',').Select(n => (n, p.Split(':')[1][0])))
            .ToDictionary(x => x.n, x => x.Item2, StringComparer.OrdinalIgnoreCase);

        /// <summary>Attributes AD never returns.</summary>
        internal static bool Secret(string name) => name.Equals("unicodePwd", StringComparison.OrdinalIgnoreCase) || name.Equals("ntPwdHistory", StringComparison.OrdinalIgnoreCase);

        internal static char TypeOf(string name) => Types.TryGetValue(name, out var t) ? t : 's';

        /// <summary>A written or stored value converted to the attribute's syntax.</summary>
        public object Typed(string name, object v)
        {
            switch (TypeOf(name))
            {
                case 'b':
                    return v is byte[] ? v : v is Guid g ? g.ToByteArray() : v is SecurityIdentifier s ? SidBytes(s.Value)
                        : v is string t ? (t.StartsWith("S-1-") ? SidBytes(t) : Convert.FromBase64String(t)) : SidBytes(Domain.Sid + "-" + Convert.ToInt64(v));
                case 'i':
                    return unchecked((int)Convert.ToInt64(v, Inv));
                case 'l':
                    return v is DateTime d ? d.ToFileTimeUtc() : Convert.ToInt64(v, Inv);
                default:
                    return v is DateTime d2 ? d2.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z", Inv) : v is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(v, Inv);
            }
        }

        internal static byte[] SidBytes(string sid)
        {
            var s = new SecurityIdentifier(sid);
            var b = new byte[s.BinaryLength];
            s.GetBinaryForm(b, 0);
            return b;
        }

        internal static byte[] Bin(RawSecurityDescriptor sd)
        {
            var b = new byte[sd.BinaryLength];
            sd.GetBinaryForm(b, 0);
            return b;
        }

        internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static string Hash(string pw)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.Unicode.GetBytes(pw ?? ""))).Replace("-", "");
        }

        internal static long Now => DateTime.UtcNow.ToFileTimeUtc();

        // ---- DN helpers ----

        private static int Comma(string dn)
        {
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\') i++;
                else if (dn[i] == ',') return i;
            }
            return -1;
        }

        public static string ParentDn(string dn) => Comma(dn) < 0 ? "" : dn.Substring(Comma(dn) + 1);
        public static string Rdn(string dn) => Comma(dn) < 0 ? dn : dn.Substring(0, Comma(dn));
        internal static string RdnValue(string dn) => Regex.Replace(Rdn(dn).Substring(Rdn(dn).IndexOf('=') + 1), @"\\(.)", "$1");
        internal static bool Under(string dn, string baseDn) => Eq(dn, baseDn) || dn.EndsWith("," + baseDn, StringComparison.OrdinalIgnoreCase);

        // ---- the domain: lookups ----

        [JsonIgnore] public string DomainNC => Domain.NC;
        [JsonIgnore] public DirObject Root => GetObject(Domain.NC);
        public DirObject GetObject(string dn) => Domain.Objects.FirstOrDefault(o => Eq(o.Dn, dn));
        public DirObject GetObject(Guid guid) => Domain.Objects.FirstOrDefault(o => o.Guid == guid);
        public DirObject GetObjectBySid(string sid) => Domain.Objects.FirstOrDefault(o => o.Sid == sid);
        public DirObject FindSam(string sam) => Domain.Objects.FirstOrDefault(o => Eq(o.Sam, sam));

        /// <summary>Scope 0 base, 1 one level, 2 subtree.</summary>
        internal IEnumerable<DirObject> Scope(string baseDn, int scope) =>
            Domain.Objects.Where(o => scope == 0 ? Eq(o.Dn, baseDn) : scope == 1 ? Eq(ParentDn(o.Dn), baseDn) : Under(o.Dn, baseDn)).ToList();

        internal IEnumerable<DirObject> MemberOf(DirObject o) =>
            Domain.Objects.Where(g => g.A.TryGetValue("member", out var m) && m.Any(x => Eq((string)x, o.Dn))).ToList();

        /// <summary>An attribute's values as a search or a bind sees them (distinguishedName and memberOf are built, secrets hidden).</summary>
        internal List<object> Get(DirObject o, string name)
        {
            if (Eq(name, "distinguishedName")) return new List<object> { o.Dn };
            if (Eq(name, "memberOf")) return MemberOf(o).Select(g => (object)g.Dn).ToList();
            if (Secret(name) || !o.A.TryGetValue(name, out var l)) return new List<object>();
            return l;
        }

        internal Dictionary<string, List<object>> Attrs(DirObject o)
        {
            var d = o.A.Where(k => !Secret(k.Key)).ToDictionary(k => k.Key, k => k.Value.ToList(), StringComparer.OrdinalIgnoreCase);
            d["distinguishedName"] = new List<object> { o.Dn };
            var mo = Get(o, "memberOf");
            if (mo.Count > 0) d["memberOf"] = mo;
            return d;
        }

        private DirObject Tombstone(DirObject o)
        {
            var a = Attrs(o);
            a.Remove("memberOf");
            a["isDeleted"] = new List<object> { "TRUE" };
            var dn = $"CN={RdnValue(o.Dn)}\\0ADEL:{o.Guid},CN=Deleted Objects,{Domain.NC}";
            a["distinguishedName"] = new List<object> { dn };
            return new DirObject { Dn = dn, A = a };
        }

        public DirObject PrimaryGroup(DirObject u) => u.Is("user") && u["primaryGroupID"] != null ? GetObjectBySid(Domain.Sid + "-" + u.I("primaryGroupID")) : null;

        /// <summary>Groups the object is a direct member of, the primary group included (as GetGroups gives them).</summary>
        public List<DirObject> DirectGroups(DirObject o)
        {
            var l = MemberOf(o).ToList();
            var p = PrimaryGroup(o);
            if (p != null && !l.Contains(p)) l.Add(p);
            return l;
        }

        /// <summary>Security groups reached through membership and nesting (the token groups).</summary>
        public List<DirObject> AuthorizationGroups(DirObject o)
        {
            var seen = new List<DirObject>();
            var todo = new Queue<DirObject>(DirectGroups(o));
            while (todo.Count > 0)
            {
                var g = todo.Dequeue();
                if (seen.Contains(g)) continue;
                seen.Add(g);
                foreach (var p in DirectGroups(g)) todo.Enqueue(p);
            }
            return seen.Where(g => g.I("groupType") < 0).ToList();
        }

        /// <summary>Members of a group: direct (with users whose primary group it is) or, recursively, the non-group members reached through nesting.</summary>
        public List<DirObject> GroupMembers(DirObject g, bool recursive)
        {
            var sid = g.Sid;
            var rid = sid != null && sid.StartsWith(Domain.Sid + "-") ? int.Parse(sid.Substring(Domain.Sid.Length + 1)) : -1;
            var direct = Get(g, "member").Select(d => GetObject((string)d)).Where(x => x != null)
                .Concat(Domain.Objects.Where(u => u.Is("user") && u["primaryGroupID"] != null && u.I("primaryGroupID") == rid)).Distinct().ToList();
            if (!recursive) return direct;
            var result = new List<DirObject>();
            var seen = new HashSet<DirObject> { g };
            var todo = new Queue<DirObject>(direct);
            while (todo.Count > 0)
            {
                var x = todo.Dequeue();
                if (!seen.Add(x)) continue;
                if (x.Is("group")) foreach (var y in GroupMembers(x, false)) todo.Enqueue(y);
                else result.Add(x);
            }
            return result;
        }

        // ---- the domain: what the domain controller does on changes ----

        private static readonly Dictionary<string, string[]> Classes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["user"] = new[] { "Person", "top", "person", "organizationalPerson", "user" },
            ["computer"] = new[] { "Computer", "top", "person", "organizationalPerson", "user", "computer" },
            ["msDS-ManagedServiceAccount"] = new[] { "ms-DS-Managed-Service-Account", "top", "person", "organizationalPerson", "user", "computer", "msDS-ManagedServiceAccount" },
            ["msDS-GroupManagedServiceAccount"] = new[] { "ms-DS-Group-Managed-Service-Account", "top", "person", "organizationalPerson", "user", "computer", "msDS-GroupManagedServiceAccount" },
            ["group"] = new[] { "Group", "top", "group" },
            ["organizationalUnit"] = new[] { "Organizational-Unit", "top", "organizationalUnit" },
            ["container"] = new[] { "Container", "top", "container" },
            ["builtinDomain"] = new[] { "Builtin-Domain", "top", "builtinDomain" },
            ["domainDNS"] = new[] { "Domain-DNS", "top", "domain", "domainDNS" },
        };

        private void Touch(DirObject o)
        {
            o.Set("uSNChanged", ++Domain.Usn);
            changed.Add(o);
        }

        /// <summary>Fills what the DC adds to a new object: classes, category, GUID, SID, account defaults and security descriptor.</summary>
        private void Materialize(DirObject o)
        {
            var cls = (string)o.A["objectClass"].Last();
            var info = Classes.TryGetValue(cls, out var c) ? c : new[] { cls, "top", cls };
            void Def(string a, object v) { if (o[a] == null) o.Set(a, Typed(a, v)); }
            o.A["objectClass"] = info.Skip(1).Cast<object>().ToList();
            Def("objectCategory", $"CN={info[0]},CN=Schema,CN=Configuration,{Domain.NC}");
            var rdn = Rdn(o.Dn);
            Def(rdn.Substring(0, rdn.IndexOf('=')).ToLowerInvariant(), RdnValue(o.Dn));
            Def("name", RdnValue(o.Dn));
            Def("objectGUID", Guid.NewGuid());
            Def("instanceType", 4);
            Def("uSNCreated", Domain.Usn + 1);
            bool cantChange = false;
            if (o.Is("user") || o.Is("group"))
            {
                Def("objectSid", $"{Domain.Sid}-{Domain.NextRid++}");
                Def("sAMAccountName", o.Is("computer") ? RdnValue(o.Dn).ToUpperInvariant() + "$" : "$" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant());
            }
            if (o.Is("user"))
            {
                bool computer = o.Is("computer");
                Def("userAccountControl", computer ? 4096 : 546);
                Def("primaryGroupID", computer ? 515 : 513);
                Def("sAMAccountType", computer ? 805306369 : 805306368);
                Def("accountExpires", long.MaxValue);
                Def("pwdLastSet", 0);
                Def("badPwdCount", 0);
                cantChange = (o.I("userAccountControl") & 0x40) != 0;
                o.Set("userAccountControl", o.I("userAccountControl") & ~0x50);
            }
            if (o.Is("group"))
            {
                Def("groupType", -2147483646);
                Def("sAMAccountType", (o.I("groupType") & 4) != 0 ? 536870912 : 268435456);
            }
            if (o["nTSecurityDescriptor"] == null)
            {
                var da = new SecurityIdentifier(Domain.Sid + "-512");
                var acl = new RawAcl(GenericAcl.AclRevisionDS, 4);
                acl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, 0xF01FF, da, false, null));
                acl.InsertAce(1, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, 0x20094, new SecurityIdentifier("S-1-5-11"), false, null));
                var sd = new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent | ControlFlags.SelfRelative, da, da, null, acl);
                if (o.Is("user"))
                    SetCannotChangePassword(sd, cantChange);
                o.Set("nTSecurityDescriptor", Bin(sd));
            }
        }

        internal static readonly Guid ChangePasswordRight = new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b");
        internal static readonly SecurityIdentifier Everyone = new SecurityIdentifier("S-1-1-0"), Self = new SecurityIdentifier("S-1-5-10");

        /// <summary>Replaces the Change Password ACEs of Everyone and SELF: deny (first, as AD orders them) or allow.</summary>
        internal static void SetCannotChangePassword(RawSecurityDescriptor sd, bool deny)
        {
            var acl = sd.DiscretionaryAcl;
            for (int i = acl.Count - 1; i >= 0; i--)
                if (acl[i] is ObjectAce a && a.ObjectAceType == ChangePasswordRight && (a.SecurityIdentifier == Everyone || a.SecurityIdentifier == Self))
                    acl.RemoveAce(i);
            foreach (var s in new[] { Self, Everyone })
                acl.InsertAce(deny ? 0 : acl.Count, new ObjectAce(AceFlags.None, deny ? AceQualifier.AccessDenied : AceQualifier.AccessAllowed, 0x100, s, ObjectAceFlags.ObjectAceTypePresent, ChangePasswordRight, Guid.Empty, false, null));
        }

        internal static RawSecurityDescriptor Sd(DirObject o) => o["nTSecurityDescriptor"] is byte[] b ? new RawSecurityDescriptor(b, 0) : null;

        public bool CannotChangePassword(DirObject u) =>
            Sd(u)?.DiscretionaryAcl.OfType<ObjectAce>().Any(a => a.AceQualifier == AceQualifier.AccessDenied && a.ObjectAceType == ChangePasswordRight && (a.SecurityIdentifier == Everyone || a.SecurityIdentifier == Self)) == true;

        public void SetCannotChangePassword(DirObject u, bool deny)
        {
            var sd = Sd(u);
            SetCannotChangePassword(sd, deny);
            u.Set("nTSecurityDescriptor", Bin(sd));
            Touch(u);
        }

        private static bool Denies(DirObject o, int right) =>
            o != null && Sd(o)?.DiscretionaryAcl.OfType<CommonAce>().Any(a => a.AceQualifier == AceQualifier.AccessDenied && a.SecurityIdentifier == Everyone && (a.AccessMask & right) != 0) == true;

        /// <summary>Protected from accidental deletion: Everyone is denied Delete on the object and Delete Child on its parent.</summary>
        private bool Protected(DirObject o) => Denies(o, 0x10000) && Denies(GetObject(ParentDn(o.Dn)), 0x2);

        public DirObject AddObject(string dn, string cls, IDictionary<string, List<object>> attrs, string password = null)
        {
            if (GetObject(dn) != null) throw HostError.ObjectExists();
            if (GetObject(ParentDn(dn)) == null) throw HostError.NoObject(Domain.NC);
            var o = new DirObject { Dn = dn };
            foreach (var kv in attrs ?? new Dictionary<string, List<object>>())
                if (kv.Value.Count > 0 && !Secret(kv.Key) && !Eq(kv.Key, "objectClass"))
                    o.A[kv.Key] = kv.Value.Select(v => Typed(kv.Key, v)).ToList();
            o.A["objectClass"] = new List<object> { cls };
            if (o.Sam != null && FindSam(o.Sam) != null) throw HostError.AccountExists();
            var r = Root;
            if (password != null)
                CheckPolicy(password, o.Sam, o["displayName"] as string, r.I("minPwdLength"), (r.I("pwdProperties") & 1) != 0, null);
            Materialize(o);
            if (password != null)
            {
                StorePassword(o, password);
                o.Set("pwdLastSet", Now);
            }
            Domain.Objects.Add(o);
            Touch(o);
            return o;
        }

        /// <summary>An LDAP modify of one attribute (op 0 add, 1 delete, 2 replace) with the DC's rules for the special ones.</summary>
        public void Modify(DirObject o, string name, IList<object> values, int op = 2)
        {
            var vals = (values ?? new object[0]).Where(v => v != null).ToList();
            switch (name.ToLowerInvariant())
            {
                case "unicodepwd":
                    SetDomainPassword(o, vals.Count == 0 ? "" : DecodePassword(vals[0]), false);
                    return;
                case "objectguid": case "objectsid": case "distinguishedname": case "memberof": case "objectclass":
                case "usnchanged": case "usncreated": case "name": case "cn": case "ou":
                    throw HostError.Unwilling();
                case "pwdlastset":
                    long v = vals.Count == 0 ? 1 : (long)Typed(name, vals[0]);
                    if (v != 0 && v != -1) throw HostError.Unwilling();
                    o.Set("pwdLastSet", v == 0 ? 0L : Now);
                    break;
                case "lockouttime":
                    if (vals.Count == 0 || (long)Typed(name, vals[0]) != 0) throw HostError.Unwilling();
                    o.Set("lockoutTime", 0L);
                    o.Set("badPwdCount", 0);
                    break;
                case "useraccountcontrol":
                    o.Set(name, vals.Count == 0 ? throw HostError.Unwilling() : (int)Typed(name, vals[0]) & ~0x50);
                    break;
                default:
                    var typed = vals.Select(x => Typed(name, x)).ToList();
                    if (Eq(name, "member"))
                        typed = typed.Select(d => (object)(GetObject((string)d) ?? throw HostError.NoObject(Domain.NC)).Dn).ToList();
                    var cur = o.A.TryGetValue(name, out var l) ? l : new List<object>();
                    bool Has(object x) => cur.Any(y => x is byte[] bx ? y is byte[] by && bx.SequenceEqual(by) : Eq(Convert.ToString(y, Inv), Convert.ToString(x, Inv)));
                    if (op == 0)
                    {
                        if (typed.Any(Has)) throw Eq(name, "member") ? HostError.AlreadyMember() : HostError.ValueExists();
                        cur = cur.Concat(typed).ToList();
                    }
                    else if (op == 1)
                    {
                        if (!typed.All(Has)) throw Eq(name, "member") ? HostError.NotMember() : HostError.NoValue();
                        cur = typed.Count == 0 ? new List<object>() : cur.Where(y => !typed.Any(x => Eq(Convert.ToString(y, Inv), Convert.ToString(x, Inv)))).ToList();
                    }
                    else
                        cur = typed;
                    if (cur.Count == 0) o.A.Remove(name);
                    else o.A[name] = cur;
                    break;
            }
            Touch(o);
        }

        private static string DecodePassword(object v) => v is byte[] b ? Encoding.Unicode.GetString(b).Trim('"') : Convert.ToString(v, Inv);

        public void Move(DirObject o, string newParentDn)
        {
            var p = GetObject(newParentDn) ?? throw HostError.NoObject(Domain.NC);
            var newDn = Rdn(o.Dn) + "," + p.Dn;
            if (Eq(newDn, o.Dn)) return;
            if (GetObject(newDn) != null) throw HostError.ObjectExists();
            if (Protected(o)) throw HostError.Denied();
            var oldDn = o.Dn;
            string Renamed(string dn) => Under(dn, oldDn) ? dn.Substring(0, dn.Length - oldDn.Length) + newDn : dn;
            foreach (var x in Domain.Objects)
            {
                x.Dn = Renamed(x.Dn);
                if (x.A.TryGetValue("member", out var m))
                    x.A["member"] = m.Select(d => (object)Renamed((string)d)).ToList();
            }
            Touch(o);
        }

        public void Delete(DirObject o)
        {
            if (Domain.Objects.Any(x => Eq(ParentDn(x.Dn), o.Dn))) throw HostError.NotLeaf();
            if (Protected(o)) throw HostError.Denied();
            foreach (var g in MemberOf(o))
                g.A["member"] = g.A["member"].Where(d => !Eq((string)d, o.Dn)).ToList();
            changed.Add(Tombstone(o));
            Domain.Objects.Remove(o);
        }

        // ---- passwords and lockout ----

        internal static bool Complex(string pw, string sam, string display)
        {
            if (sam != null && sam.Length >= 3 && pw.IndexOf(sam, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if ((display ?? "").Split(",.-_ #\t".ToCharArray()).Any(t => t.Length >= 3 && pw.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
            int kinds = (pw.Any(char.IsUpper) ? 1 : 0) + (pw.Any(char.IsLower) ? 1 : 0) + (pw.Any(char.IsDigit) ? 1 : 0)
                + (pw.Any(ch => !char.IsLetterOrDigit(ch)) ? 1 : 0) + (pw.Any(ch => char.IsLetter(ch) && !char.IsUpper(ch) && !char.IsLower(ch)) ? 1 : 0);
            return kinds >= 3;
        }

        internal static void CheckPolicy(string pw, string sam, string display, int minLength, bool complex, IEnumerable<string> history)
        {
            pw = pw ?? "";
            if (pw.Length < minLength || complex && !Complex(pw, sam, display) || history != null && history.Contains(Hash(pw)))
                throw HostError.Password();
        }

        private void StorePassword(DirObject u, string pw)
        {
            var h = Hash(pw);
            var hist = new[] { h }.Concat(u.A.TryGetValue("ntPwdHistory", out var l) ? l.Cast<string>() : new string[0]).Take(Math.Max(Root.I("pwdHistoryLength"), 1));
            u.Set("unicodePwd", h);
            u.A["ntPwdHistory"] = hist.Cast<object>().ToList();
        }

        /// <summary>Password set on a domain account: an admin reset, or with the policy-hints control also checked against the history.</summary>
        public void SetDomainPassword(DirObject u, string pw, bool enforceHistory)
        {
            var r = Root;
            var hist = u.A.TryGetValue("ntPwdHistory", out var l) ? l.Cast<string>().Take(r.I("pwdHistoryLength")) : null;
            CheckPolicy(pw, u.Sam, u["displayName"] as string, r.I("minPwdLength"), (r.I("pwdProperties") & 1) != 0, enforceHistory ? hist : null);
            StorePassword(u, pw);
            u.Set("pwdLastSet", Now);
            Touch(u);
        }

        private static long Span(DirObject r, string name) => r.L(name) == long.MinValue ? long.MaxValue : Math.Abs(r.L(name));

        public bool IsLockedOut(DirObject u)
        {
            long t = u.L("lockoutTime"), d = Span(Root, "lockoutDuration");
            return t != 0 && (d == 0 || d == long.MaxValue || Now - t < d);
        }

        public void Unlock(DirObject u)
        {
            u.Set("lockoutTime", 0L);
            u.Set("badPwdCount", 0);
            Touch(u);
        }

        public bool AccountExpired(DirObject u) => u.L("accountExpires") != 0 && u.L("accountExpires") != long.MaxValue && u.L("accountExpires") < Now;

        private bool DomainLogon(DirObject u, string pw)
        {
            if (IsLockedOut(u)) return false;
            if (Eq(u["unicodePwd"] as string, Hash(pw)))
            {
                if (u.I("badPwdCount") != 0) { u.Set("badPwdCount", 0); Touch(u); }
                return (u.I("userAccountControl") & 2) == 0 && !AccountExpired(u);
            }
            var r = Root;
            int n = u.L("badPasswordTime") + Span(r, "lockoutObservationWindow") < Now ? 1 : u.I("badPwdCount") + 1;
            u.Set("badPwdCount", n);
            u.Set("badPasswordTime", Now);
            if (r.I("lockoutThreshold") > 0 && n >= r.I("lockoutThreshold"))
                u.Set("lockoutTime", Now);
            Touch(u);
            return false;
        }

        /// <summary>A logon attempt with a password ("DOMAIN\user", ".\user", "user@domain", "user"): counts bad passwords and locks out as the policy says;
        /// a logon this machine grants is Security event 4624 with its type (2 interactive, 3 network, 4 batch, 5 service, 10 remote interactive).</summary>
        public static bool Logon(string account, string password, int logonType = 3)
        {
            bool ok = false;
            Update(m =>
            {
                var a = m.ResolveAccount(account);
                if (a == null || a.IsGroup) return;
                if (a.IsLocal) ok = m.LocalLogon(m.FindLocalUser(a.Sid), password);
                else ok = m.DomainLogon(m.GetObjectBySid(a.Sid), password);
                if (ok) m.events.Add((4624, a.Sid, a.Name, a.Domain, logonType));
            });
            return ok;
        }

        // ---- this machine's accounts ----

        public LocalUser FindLocalUser(string nameOrSid) => Local.Users.FirstOrDefault(u => Eq(u.Name, nameOrSid) || Eq(u.Sid, nameOrSid));
        public LocalGroup FindLocalGroup(string nameOrSid) => Local.Groups.FirstOrDefault(g => Eq(g.Name, nameOrSid) || Eq(g.Sid, nameOrSid));

        private void Event(int id, LocalUser u) => events.Add((id, u.Sid, u.Name, MachineName, 0));

        public LocalUser AddLocalUser(LocalUser u, string password)
        {
            if (FindLocalUser(u.Name) != null || FindLocalGroup(u.Name) != null) throw HostError.AccountExists();
            var p = Local.Policy;
            CheckPolicy(password, u.Name, u.FullName, p.MinimumPasswordLength, p.PasswordComplexity != 0, null);
            u.Sid = $"{Local.Sid}-{Local.NextRid++}";
            u.PasswordHash = Hash(password);
            u.History = new List<string> { u.PasswordHash };
            u.PasswordLastSet = DateTime.UtcNow;
            Local.Users.Add(u);
            FindLocalGroup("S-1-5-32-545")?.Members.Add(u.Sid);
            Event(4720, u);
            if (u.Enabled) Event(4722, u);
            return u;
        }

        /// <summary>Records a change of a local account's properties (flags, names, expiry) for the Security log.</summary>
        public void LocalUserChanged(LocalUser u, bool enabledChanged, bool otherChanged)
        {
            if (enabledChanged) Event(u.Enabled ? 4722 : 4725, u);
            if (otherChanged) Event(4738, u);
        }

        public void SetLocalPassword(LocalUser u, string pw)
        {
            var p = Local.Policy;
            CheckPolicy(pw, u.Name, u.FullName, p.MinimumPasswordLength, p.PasswordComplexity != 0, null);
            u.History.Insert(0, u.PasswordHash = Hash(pw));
            u.History = u.History.Take(Math.Max(p.PasswordHistorySize, 1)).ToList();
            u.PasswordLastSet = DateTime.UtcNow;
            u.MustChange = false;
            Event(4738, u);
        }

        public void ExpireLocalPassword(LocalUser u)
        {
            u.MustChange = true;
            Event(4738, u);
        }

        public void DeleteLocalUser(LocalUser u)
        {
            if (u.Sid.EndsWith("-500") || u.Sid.EndsWith("-501")) throw HostError.BuiltIn();
            foreach (var g in Local.Groups) g.Members.Remove(u.Sid);
            Local.Users.Remove(u);
            Event(4726, u);
        }

        public void AddLocalMember(LocalGroup g, string sid)
        {
            if (g.Members.Contains(sid, StringComparer.OrdinalIgnoreCase)) throw HostError.AlreadyMember();
            g.Members.Add(sid);
        }

        public void RemoveLocalMember(LocalGroup g, string sid)
        {
            if (g.Members.RemoveAll(s => Eq(s, sid)) == 0) throw HostError.NotMember();
        }

        public bool IsLockedOut(LocalUser u)
        {
            int d = Local.Policy.LockoutDuration;
            return u.LockoutTime.HasValue && (d <= 0 || u.LockoutTime.Value.AddMinutes(d) > DateTime.UtcNow);
        }

        public void Unlock(LocalUser u)
        {
            bool was = u.LockoutTime.HasValue || u.BadPasswordCount != 0;
            u.LockoutTime = null;
            u.BadPasswordCount = 0;
            if (was) Event(4738, u);
        }

        public DateTime? PasswordExpires(LocalUser u) =>
            (u.Flags & 0x10000) != 0 || Local.Policy.MaximumPasswordAge <= 0 || u.PasswordLastSet == null ? (DateTime?)null : u.PasswordLastSet.Value.AddDays(Local.Policy.MaximumPasswordAge);

        private bool LocalLogon(LocalUser u, string pw)
        {
            if (IsLockedOut(u)) return false;
            if (u.PasswordHash == Hash(pw))
            {
                u.BadPasswordCount = 0;
                return u.Enabled && !(u.AccountExpires < DateTime.UtcNow);
            }
            var p = Local.Policy;
            u.BadPasswordCount = u.LastBadPassword?.AddMinutes(p.ResetLockoutCount) < DateTime.UtcNow ? 1 : u.BadPasswordCount + 1;
            u.LastBadPassword = DateTime.UtcNow;
            if (p.LockoutBadCount > 0 && u.BadPasswordCount >= p.LockoutBadCount)
            {
                u.LockoutTime = DateTime.UtcNow;
                Event(4740, u);
            }
            return false;
        }

        // ---- names ----

        /// <summary>Resolves "DOMAIN\name", ".\name", "MACHINE\name", "name@dns.domain", "name" or a SID to a local, domain or well-known account.</summary>
        public Account ResolveAccount(string account)
        {
            if (string.IsNullOrEmpty(account)) return null;
            string dom = null, name = account;
            int i = account.IndexOf('\\'), at = account.IndexOf('@');
            if (i >= 0) { dom = account.Substring(0, i); name = account.Substring(i + 1); }
            else if (at > 0) { dom = account.Substring(at + 1); name = account.Substring(0, at); }
            bool local = dom == null || dom == "." || Eq(dom, MachineName) || Eq(dom, "BUILTIN");
            bool domain = Domain.Joined && (dom == null || Eq(dom, Domain.NetBiosName) || Eq(dom, Domain.DnsName));
            var lu = local ? FindLocalUser(name) : null;
            if (lu != null) return new Account { Sid = lu.Sid, Name = lu.Name, Domain = MachineName, Enabled = lu.Enabled, IsLocal = true };
            var lg = local ? FindLocalGroup(name) : null;
            if (lg != null) return new Account { Sid = lg.Sid, Name = lg.Name, Domain = lg.Sid.StartsWith("S-1-5-32-") ? "BUILTIN" : MachineName, Enabled = true, IsLocal = true, IsGroup = true };
            var o = domain ? (name.StartsWith("S-1-") ? GetObjectBySid(name) : FindSam(name) ?? Domain.Objects.FirstOrDefault(x => Eq(x["userPrincipalName"] as string, account))) : null;
            if (o != null && o.Sid != null) return new Account { Sid = o.Sid, Name = o.Sam, Domain = Domain.NetBiosName, Enabled = (o.I("userAccountControl") & 2) == 0, IsGroup = o.Is("group") };
            if (Eq(account, "LocalSystem")) account = "NT AUTHORITY\\SYSTEM";
            try
            {
                var sid = name.StartsWith("S-1-") ? new SecurityIdentifier(name) : (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
                var full = sid.Translate(typeof(NTAccount)).Value.Split('\\');
                return new Account { Sid = sid.Value, Name = full.Last(), Domain = full.Length > 1 ? full[0] : "", Enabled = true, IsGroup = sid.Value.StartsWith("S-1-5-32-") };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>"DOMAIN\name" of a SID as Windows shows it (well-known names, then this machine, then the domain); the SID itself when unknown.</summary>
        public string NameOf(string sid)
        {
            try { return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value; }
            catch (Exception) { }
            var u = FindLocalUser(sid);
            if (u != null) return MachineName + "\\" + u.Name;
            var g = FindLocalGroup(sid);
            if (g != null) return MachineName + "\\" + g.Name;
            var o = GetObjectBySid(sid);
            return o?.Sam != null ? Domain.NetBiosName + "\\" + o.Sam : sid;
        }
    }
}
