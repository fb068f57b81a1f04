// Stand-in for System.DirectoryServices.AccountManagement: principals of the host model's domain (ContextType.Domain) and of this machine's account store (ContextType.Machine).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    [Flags]
    public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    public abstract class PrincipalException : SystemException
    {
        protected PrincipalException(string message) : base(message) { }
    }

    public class PrincipalOperationException : PrincipalException
    {
        public PrincipalOperationException(string message) : base(message) { }
        public PrincipalOperationException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
    }

    public class PrincipalServerDownException : PrincipalException { public PrincipalServerDownException(string message) : base(message) { } }
    public class PrincipalExistsException : PrincipalException { public PrincipalExistsException(string message) : base(message) { } }
    public class PasswordException : PrincipalException { public PasswordException(string message) : base(message) { } }
    public class MultipleMatchesException : PrincipalException { public MultipleMatchesException(string message) : base(message) { } }
    public class NoMatchingPrincipalException : PrincipalException { public NoMatchingPrincipalException(string message) : base(message) { } }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null, null) { }
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null) { }
        public PrincipalContext(ContextType contextType, string name, string container) : this(contextType, name, container, ContextOptions.Negotiate, null, null) { }

        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
        {
            ContextType = contextType;
            HostModel.Read(m =>
            {
                if (contextType == ContextType.Domain)
                {
                    if (m.DomainDnsName == null || name != null && !AdsPath.KnownServer(m, name))
                        throw new PrincipalServerDownException("The server could not be contacted.");
                    Name = name ?? m.DomainDnsName;
                    Container = container ?? m.DomainNC;
                }
                else if (contextType == ContextType.Machine)
                {
                    if (name != null && !HostModel.Eq(name, HostModel.MachineName) && name != "." && !HostModel.Eq(name, "localhost"))
                        throw new PrincipalServerDownException("The network path was not found.");
                    Name = name ?? HostModel.MachineName;
                    Container = container;
                }
                else
                    throw new NotSupportedException("The stand-in serves the Domain and Machine contexts.");
                return 0;
            });
        }

        public ContextType ContextType { get; }
        public string Name { get; private set; }
        public string Container { get; private set; }

        /// <summary>A logon attempt: wrong passwords count towards lockout as the policy says.</summary>
        public bool ValidateCredentials(string userName, string password) =>
            HostModel.Logon(userName.Contains("\\") || userName.Contains("@") ? userName : Name + "\\" + userName, password);

        /// <summary>As in AccountManagement, a principal whose context is disposed can no longer write.</summary>
        internal bool disposed;
        public void Dispose() { disposed = true; }
    }

    public abstract class Principal : IDisposable
    {
        internal PrincipalContext ctx;
        /// <summary>objectGUID (domain) or SID (machine) once saved.</summary>
        internal string key;
        internal readonly Dictionary<string, object> set = new Dictionary<string, object>();
        internal string password;
        internal bool expire;

        internal object Get(string p) => set.TryGetValue(p, out var v) ? v : key == null ? null : HostModel.Read(m => Store.Read(m, this, p));

        internal T G<T>(string p)
        {
            var v = Get(p);
            return v == null ? default(T) : (T)v;
        }

        internal void S(string p, object v) => set[p] = v;

        public PrincipalContext Context => ctx;
        public ContextType ContextType => ctx.ContextType;
        public string SamAccountName { get => G<string>("SamAccountName"); set => S("SamAccountName", value); }
        public string Name { get => G<string>("Name"); set => S("Name", value); }
        public string DisplayName { get => G<string>("DisplayName"); set => S("DisplayName", value); }
        public string Description { get => G<string>("Description"); set => S("Description", value); }
        public string UserPrincipalName { get => G<string>("UserPrincipalName"); set => S("UserPrincipalName", value); }
        public string DistinguishedName => G<string>("DistinguishedName");
        public SecurityIdentifier Sid => G<SecurityIdentifier>("Sid");
        public System.Guid? Guid => G<System.Guid?>("Guid");

        public void Save() => Store.Save(this);
        public void Delete() => Store.Delete(this);
        public bool IsMemberOf(GroupPrincipal group) => Store.IsMember(group, this);
        public PrincipalSearchResult<Principal> GetGroups() => GetGroups(ctx);
        public PrincipalSearchResult<Principal> GetGroups(PrincipalContext contextToQuery) => Store.Groups(this, contextToQuery, false);
        public object GetUnderlyingObject() => Store.Underlying(this);
        public override string ToString() => Name;
        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context)
        {
            ctx = context ?? throw new ArgumentException("Context cannot be null.");
        }

        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled) : this(context)
        {
            SamAccountName = samAccountName;
            SetPassword(password);
            Enabled = enabled;
        }

        public string GivenName { get => G<string>("GivenName"); set => S("GivenName", value); }
        public string Surname { get => G<string>("Surname"); set => S("Surname", value); }
        public string EmailAddress { get => G<string>("EmailAddress"); set => S("EmailAddress", value); }
        public bool? Enabled { get => G<bool?>("Enabled"); set => S("Enabled", value); }
        public bool PasswordNeverExpires { get => G<bool>("PasswordNeverExpires"); set => S("PasswordNeverExpires", value); }
        public bool UserCannotChangePassword { get => G<bool>("UserCannotChangePassword"); set => S("UserCannotChangePassword", value); }
        public DateTime? AccountExpirationDate { get => G<DateTime?>("AccountExpirationDate"); set => S("AccountExpirationDate", value); }
        public DateTime? AccountLockoutTime => G<DateTime?>("AccountLockoutTime");
        public DateTime? LastPasswordSet => G<DateTime?>("LastPasswordSet");

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) => (UserPrincipal)Store.Find(context, null, identityValue, 1);
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => (UserPrincipal)Store.Find(context, identityType, identityValue, 1);

        /// <summary>Applied at once on a saved account, at Save on a new one.</summary>
        public void SetPassword(string newPassword)
        {
            if (key == null) password = newPassword;
            else Store.Apply(this, (m, o) => m.SetDomainPassword(o, newPassword, false), (m, u) => m.SetLocalPassword(u, newPassword));
        }

        public void ExpirePasswordNow()
        {
            if (key == null) expire = true;
            else Store.Apply(this, (m, o) => m.Modify(o, "pwdLastSet", new object[] { 0 }), (m, u) => m.ExpireLocalPassword(u));
        }

        public bool IsAccountLockedOut() => key != null && HostModel.Read(m => ContextType == ContextType.Domain
            ? m.GetObject(new System.Guid(key)) is DirObject o && m.IsLockedOut(o)
            : m.FindLocalUser(key) is LocalUser u && m.IsLockedOut(u));

        public void UnlockAccount()
        {
            if (key != null) Store.Apply(this, (m, o) => m.Unlock(o), (m, u) => m.Unlock(u));
        }

        public PrincipalSearchResult<Principal> GetAuthorizationGroups() => Store.Groups(this, ctx, true);
    }

    public class GroupPrincipal : Principal
    {
        internal PrincipalCollection members;

        public GroupPrincipal(PrincipalContext context)
        {
            ctx = context ?? throw new ArgumentException("Context cannot be null.");
        }

        public GroupPrincipal(PrincipalContext context, string samAccountName) : this(context)
        {
            SamAccountName = samAccountName;
        }

        public PrincipalCollection Members => members ?? (members = new PrincipalCollection(this));

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) => (GroupPrincipal)Store.Find(context, null, identityValue, 2);
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => (GroupPrincipal)Store.Find(context, identityType, identityValue, 2);

        public PrincipalSearchResult<Principal> GetMembers() => GetMembers(false);
        public PrincipalSearchResult<Principal> GetMembers(bool recursive) => new PrincipalSearchResult<Principal>(Store.Members(this, recursive));
    }

    /// <summary>A group's members; adds and removals are written by the group's Save.</summary>
    public class PrincipalCollection : IEnumerable<Principal>
    {
        private readonly GroupPrincipal group;
        internal readonly List<Principal> Added = new List<Principal>(), Removed = new List<Principal>();

        internal PrincipalCollection(GroupPrincipal group)
        {
            this.group = group;
        }

        private static bool Same(Principal a, Principal b) => ReferenceEquals(a, b) || a.key != null && a.key == b.key;
        private List<Principal> Items => Store.Members(group, false).Where(p => !Removed.Any(r => Same(r, p))).Concat(Added).ToList();

        public int Count => Items.Count;
        public bool Contains(Principal principal) => Items.Any(p => Same(p, principal));

        public void Add(Principal principal)
        {
            if (Contains(principal)) throw new PrincipalExistsException("The principal already occurs in the collection.");
            if (Removed.RemoveAll(r => Same(r, principal)) == 0) Added.Add(principal);
        }

        public void Add(PrincipalContext context, IdentityType identityType, string identityValue) =>
            Add(Store.Find(context, identityType, identityValue, 3) ?? throw new NoMatchingPrincipalException("No principal matching the specified parameters was found."));

        public bool Remove(Principal principal)
        {
            if (!Contains(principal)) return false;
            if (Added.RemoveAll(a => Same(a, principal)) == 0) Removed.Add(principal);
            return true;
        }

        public bool Remove(PrincipalContext context, IdentityType identityType, string identityValue) =>
            Store.Find(context, identityType, identityValue, 3) is Principal p && Remove(p);

        public IEnumerator<Principal> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;

        internal PrincipalSearchResult(List<T> items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Query by example: the properties set on the filter principal must match (strings case-insensitively, * as a wildcard).</summary>
    public class PrincipalSearcher : IDisposable
    {
        public PrincipalSearcher() { }

        public PrincipalSearcher(Principal queryFilter)
        {
            QueryFilter = queryFilter;
        }

        public Principal QueryFilter { get; set; }
        public PrincipalContext Context => QueryFilter?.Context;

        public PrincipalSearchResult<Principal> FindAll() => new PrincipalSearchResult<Principal>(Store.Search(QueryFilter));
        public Principal FindOne() => Store.Search(QueryFilter).FirstOrDefault();
        public void Dispose() { }
    }

    /// <summary>The principals' reads and writes against the host model.</summary>
    internal static class Store
    {
        private static readonly Dictionary<string, string> Attr = new Dictionary<string, string>
        {
            ["SamAccountName"] = "sAMAccountName", ["DisplayName"] = "displayName", ["Description"] = "description", ["UserPrincipalName"] = "userPrincipalName",
            ["GivenName"] = "givenName", ["Surname"] = "sn", ["EmailAddress"] = "mail",
        };

        internal static void Run(Action a)
        {
            try
            {
                a();
            }
            catch (HostError e)
            {
                switch ((uint)e.HResult)
                {
                    case 0x800708C5: throw new PasswordException(e.Message);
                    case 0x80071392: case 0x800708B0: throw new PrincipalExistsException(e.Message);
                    default: throw new PrincipalOperationException(e.Message, e.HResult);
                }
            }
        }

        private static bool IsDomain(Principal p) => p.ctx.ContextType == ContextType.Domain;
        private static DirObject Obj(HostModel m, Principal p) => m.GetObject(new Guid(p.key)) ?? throw HostError.NoObject(m.DomainNC);

        internal static Principal Wrap(PrincipalContext ctx, DirObject o) =>
            o.Is("group") ? new GroupPrincipal(ctx) { key = o.Guid.ToString() } : o.IsUser ? new UserPrincipal(ctx) { key = o.Guid.ToString() } : (Principal)null;

        /// <summary>A member SID of a local group: a local account, else a domain account (in a domain context); well-known SIDs give null.</summary>
        private static Principal WrapSid(HostModel m, PrincipalContext ctx, string sid)
        {
            if (m.FindLocalUser(sid) != null) return new UserPrincipal(ctx) { key = sid };
            if (m.FindLocalGroup(sid) != null) return new GroupPrincipal(ctx) { key = sid };
            var o = m.DomainDnsName != null ? m.GetObjectBySid(sid) : null;
            return o != null ? Wrap(new PrincipalContext(ContextType.Domain), o) : null;
        }

        private static IEnumerable<DirObject> Scope(HostModel m, PrincipalContext ctx) =>
            m.GetObject(ctx.Container) == null ? throw HostError.NoObject(m.DomainNC) : m.Scope(ctx.Container, 2);

        internal static object Read(HostModel m, Principal p, string prop)
        {
            if (IsDomain(p))
            {
                var o = m.GetObject(new Guid(p.key));
                if (o == null) return null;
                DateTime? Time(string a) => o.L(a) == 0 || o.L(a) == long.MaxValue ? (DateTime?)null : DateTime.FromFileTimeUtc(o.L(a));
                switch (prop)
                {
                    case "DistinguishedName": return o.Dn;
                    case "Sid": return o.Sid == null ? null : new SecurityIdentifier(o.Sid);
                    case "Guid": return o.Guid;
                    case "Name": return o["name"];
                    case "Enabled": return o.Is("user") ? (o.I("userAccountControl") & 2) == 0 : (bool?)null;
                    case "PasswordNeverExpires": return (o.I("userAccountControl") & 0x10000) != 0;
                    case "UserCannotChangePassword": return m.CannotChangePassword(o);
                    case "AccountExpirationDate": return Time("accountExpires");
                    case "AccountLockoutTime": return Time("lockoutTime");
                    case "LastPasswordSet": return Time("pwdLastSet");
                    default: return Attr.TryGetValue(prop, out var a) ? o[a] : null;
                }
            }
            var u = m.FindLocalUser(p.key);
            var g = u == null ? m.FindLocalGroup(p.key) : null;
            if (u == null && g == null) return null;
            switch (prop)
            {
                case "SamAccountName": case "Name": return u?.Name ?? g.Name;
                case "Sid": return new SecurityIdentifier(p.key);
                case "Description": return u?.Description ?? g.Description;
                case "DisplayName": return u?.FullName;
                case "Enabled": return u?.Enabled;
                case "PasswordNeverExpires": return u != null && (u.Flags & 0x10000) != 0;
                case "UserCannotChangePassword": return u != null && (u.Flags & 0x40) != 0;
                case "AccountExpirationDate": return u?.AccountExpires;
                case "AccountLockoutTime": return u?.LockoutTime;
                case "LastPasswordSet": return u == null || u.MustChange ? null : u.PasswordLastSet;
                default: return null;
            }
        }

        /// <summary>kind: 1 users, 2 groups, 3 both; no type matches any identity form.</summary>
        internal static Principal Find(PrincipalContext ctx, IdentityType? type, string value, int kind)
        {
            if (value == null) throw new ArgumentException("identityValue");
            var name = value.Contains("\\") ? value.Substring(value.IndexOf('\\') + 1) : value;
            var hits = new List<Principal>();
            Run(() => hits = HostModel.Read(m =>
            {
                if (ctx.ContextType == ContextType.Machine)
                {
                    bool N(string n, string sid) => type == IdentityType.Sid ? HostModel.Eq(sid, value)
                        : type == null ? HostModel.Eq(n, name) || HostModel.Eq(sid, value) : (type == IdentityType.SamAccountName || type == IdentityType.Name) && HostModel.Eq(n, name);
                    var sids = ((kind & 1) != 0 ? m.Local.Users.Where(u => N(u.Name, u.Sid)).Select(u => u.Sid) : new string[0])
                        .Concat((kind & 2) != 0 ? m.Local.Groups.Where(g => N(g.Name, g.Sid)).Select(g => g.Sid) : new string[0]);
                    return sids.Select(s => WrapSid(m, ctx, s)).ToList();
                }
                Guid.TryParse(value, out var guid);
                bool M(DirObject o, IdentityType t)
                {
                    switch (t)
                    {
                        case IdentityType.SamAccountName: return HostModel.Eq(o.Sam, name);
                        case IdentityType.Name: return HostModel.Eq(o["name"] as string, value);
                        case IdentityType.UserPrincipalName: return HostModel.Eq(o["userPrincipalName"] as string, value);
                        case IdentityType.DistinguishedName: return HostModel.Eq(o.Dn, value);
                        case IdentityType.Sid: return HostModel.Eq(o.Sid, value);
                        default: return guid != Guid.Empty && o.Guid == guid;
                    }
                }
                return Scope(m, ctx).Where(o => ((kind & 1) != 0 && o.IsUser || (kind & 2) != 0 && o.Is("group"))
                        && (type.HasValue ? M(o, type.Value) : Enum.GetValues(typeof(IdentityType)).Cast<IdentityType>().Any(t => M(o, t))))
                    .Select(o => Wrap(ctx, o)).ToList();
            }));
            if (hits.Count > 1) throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
            return hits.FirstOrDefault();
        }

        internal static List<Principal> Search(Principal filter)
        {
            var ctx = filter.ctx;
            bool groups = filter is GroupPrincipal;
            var all = new List<Principal>();
            Run(() => all = HostModel.Read(m => ctx.ContextType == ContextType.Domain
                ? Scope(m, ctx).Where(o => groups ? o.Is("group") : o.IsUser).Select(o => Wrap(ctx, o)).ToList()
                : (groups ? m.Local.Groups.Select(g => g.Sid) : m.Local.Users.Select(u => u.Sid)).Select(s => WrapSid(m, ctx, s)).ToList()));
            bool Like(object actual, object wanted) => wanted is string w
                ? actual is string a && Regex.IsMatch(a, "^" + Regex.Escape(w).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)
                : Equals(actual, wanted);
            return all.Where(p => filter.set.All(kv => Like(p.Get(kv.Key), kv.Value))).ToList();
        }

        internal static void Apply(Principal p, Action<HostModel, DirObject> domain, Action<HostModel, LocalUser> local) =>
            Run(() => HostModel.Update(m =>
            {
                if (p.ctx.disposed) throw new ObjectDisposedException(nameof(PrincipalContext));
                if (IsDomain(p)) domain(m, Obj(m, p));
                else local(m, m.FindLocalUser(p.key) ?? throw HostError.NoUser());
            }));

        internal static void Save(Principal p)
        {
            Run(() => HostModel.Update(m =>
            {
                if (p.ctx.disposed) throw new ObjectDisposedException(nameof(PrincipalContext));
                if (IsDomain(p)) SaveDomain(m, p);
                else SaveMachine(m, p);
            }));
            p.set.Clear();
            p.password = null;
            p.expire = false;
            if (p is GroupPrincipal g && g.members != null)
            {
                g.members.Added.Clear();
                g.members.Removed.Clear();
            }
        }

        private static void SaveDomain(HostModel m, Principal p)
        {
            var s = p.set;
            object V(string k) => s.TryGetValue(k, out var v) ? v : null;
            bool user = p is UserPrincipal;
            DirObject o;
            if (p.key == null)
            {
                var cn = (string)(V("Name") ?? V("SamAccountName")) ?? throw new InvalidOperationException("The principal must have a Name or SamAccountName before it is saved.");
                var attrs = s.Where(kv => Attr.ContainsKey(kv.Key) && kv.Value != null).ToDictionary(kv => Attr[kv.Key], kv => new List<object> { kv.Value });
                if (user)
                {
                    attrs["userAccountControl"] = new List<object> { 0x200 | (V("Enabled") as bool? == true ? 0 : 2) | (V("PasswordNeverExpires") as bool? == true ? 0x10000 : 0) | (p.password == null ? 0x20 : 0) };
                    if (V("AccountExpirationDate") is DateTime d) attrs["accountExpires"] = new List<object> { d.ToFileTimeUtc() };
                }
                o = m.AddObject("CN=" + Regex.Replace(cn, @"([,+""\\<>;=])", @"\$1") + "," + p.ctx.Container, user ? "user" : "group", attrs, p.password);
                if (V("UserCannotChangePassword") as bool? == true) m.SetCannotChangePassword(o, true);
                if (p.expire) m.Modify(o, "pwdLastSet", new object[] { 0 });
                p.key = o.Guid.ToString();
            }
            else
            {
                o = Obj(m, p);
                int uac = o.I("userAccountControl");
                foreach (var kv in s)
                    switch (kv.Key)
                    {
                        case "Enabled": uac = kv.Value as bool? == false ? uac | 2 : uac & ~2; break;
                        case "PasswordNeverExpires": uac = (bool)kv.Value ? uac | 0x10000 : uac & ~0x10000; break;
                        case "UserCannotChangePassword": m.SetCannotChangePassword(o, (bool)kv.Value); break;
                        case "AccountExpirationDate": m.Modify(o, "accountExpires", new object[] { kv.Value is DateTime d ? d.ToFileTimeUtc() : long.MaxValue }); break;
                        case "Name": throw HostError.Unwilling();
                        default: m.Modify(o, Attr[kv.Key], kv.Value == null ? new object[0] : new[] { kv.Value }); break;
                    }
                if (user && uac != o.I("userAccountControl")) m.Modify(o, "userAccountControl", new object[] { uac });
            }
            if (p is GroupPrincipal g && g.members != null)
            {
                foreach (var x in g.members.Added)
                    m.Modify(o, "member", new object[] { Obj(m, x).Dn }, 0);
                foreach (var x in g.members.Removed)
                {
                    var xo = Obj(m, x);
                    if (m.PrimaryGroup(xo) == o) throw HostError.Unwilling();
                    m.Modify(o, "member", new object[] { xo.Dn }, 1);
                }
            }
        }

        private static void SaveMachine(HostModel m, Principal p)
        {
            var s = p.set;
            if (p is GroupPrincipal g)
            {
                var lg = (p.key == null ? null : m.FindLocalGroup(p.key)) ?? throw new NotSupportedException("The stand-in does not create local groups.");
                if (s.TryGetValue("Description", out var d)) lg.Description = (string)d ?? "";
                foreach (var x in g.members?.Added ?? new List<Principal>()) m.AddLocalMember(lg, x.Sid.Value);
                foreach (var x in g.members?.Removed ?? new List<Principal>()) m.RemoveLocalMember(lg, x.Sid.Value);
                return;
            }
            bool created = p.key == null;
            var u = created ? new LocalUser() : m.FindLocalUser(p.key) ?? throw HostError.NoUser();
            bool enabled = u.Enabled, other = false;
            foreach (var kv in s)
            {
                other |= kv.Key != "Enabled";
                switch (kv.Key)
                {
                    case "Enabled": if (kv.Value is bool e) u.Flags = e ? u.Flags & ~2 : u.Flags | 2; break;
                    case "PasswordNeverExpires": u.Flags = (bool)kv.Value ? u.Flags | 0x10000 : u.Flags & ~0x10000; break;
                    case "UserCannotChangePassword": u.Flags = (bool)kv.Value ? u.Flags | 0x40 : u.Flags & ~0x40; break;
                    case "AccountExpirationDate": u.AccountExpires = ((DateTime?)kv.Value)?.ToUniversalTime(); break;
                    case "DisplayName": u.FullName = (string)kv.Value ?? ""; break;
                    case "Description": u.Description = (string)kv.Value ?? ""; break;
                    case "SamAccountName": case "Name":
                        var n = (string)kv.Value;
                        if (!created && !HostModel.Eq(n, u.Name) && (m.FindLocalUser(n) != null || m.FindLocalGroup(n) != null)) throw HostError.AccountExists();
                        u.Name = n;
                        break;
                }
            }
            if (created)
            {
                if (u.Name == null) throw new InvalidOperationException("The principal must have a Name or SamAccountName before it is saved.");
                m.AddLocalUser(u, p.password);
                p.key = u.Sid;
            }
            if (p.expire) m.ExpireLocalPassword(u);
            if (!created) m.LocalUserChanged(u, enabled != u.Enabled, other);
        }

        internal static void Delete(Principal p)
        {
            if (p.key == null) throw new InvalidOperationException("Can't delete an object that hasn't been persisted.");
            Run(() => HostModel.Update(m =>
            {
                if (IsDomain(p)) m.Delete(Obj(m, p));
                else m.DeleteLocalUser(m.FindLocalUser(p.key) ?? throw new NotSupportedException("The stand-in deletes local users only."));
            }));
            p.key = null;
        }

        /// <summary>Direct groups (with the primary group) or, for authorization, the security groups reached through nesting.</summary>
        internal static PrincipalSearchResult<Principal> Groups(Principal p, PrincipalContext query, bool authorization)
        {
            if (p.key == null) throw new InvalidOperationException("The principal has not been saved.");
            return new PrincipalSearchResult<Principal>(HostModel.Read(m =>
            {
                if (query.ContextType == ContextType.Machine)
                {
                    var sid = p.Sid.Value;
                    return m.Local.Groups.Where(g => g.Members.Contains(sid, StringComparer.OrdinalIgnoreCase)).Select(g => WrapSid(m, query, g.Sid)).ToList();
                }
                var o = IsDomain(p) ? Obj(m, p) : m.GetObjectBySid(p.Sid.Value);
                return o == null ? new List<Principal>() : (authorization ? m.AuthorizationGroups(o) : m.DirectGroups(o)).Select(g => Wrap(query, g)).ToList();
            }));
        }

        internal static List<Principal> Members(GroupPrincipal g, bool recursive)
        {
            if (g.key == null) return new List<Principal>();
            return HostModel.Read(m =>
            {
                if (IsDomain(g))
                    return m.GroupMembers(Obj(m, g), recursive).Select(o => Wrap(g.ctx, o)).Where(x => x != null).ToList();
                var list = (m.FindLocalGroup(g.key)?.Members ?? new List<string>()).Select(s => WrapSid(m, g.ctx, s)).Where(x => x != null).ToList();
                return recursive ? list.SelectMany(x => x is GroupPrincipal gp ? Members(gp, true) : new List<Principal> { x }).ToList() : list;
            });
        }

        internal static bool IsMember(GroupPrincipal g, Principal p) => g.key != null && p.key != null && HostModel.Read(m => IsDomain(g)
            ? IsDomain(p) && m.GroupMembers(Obj(m, g), false).Any(o => o.Guid.ToString() == p.key)
            : m.FindLocalGroup(g.key)?.Members.Contains(p.Sid.Value, StringComparer.OrdinalIgnoreCase) == true);

        internal static object Underlying(Principal p)
        {
            if (p.key == null) throw new InvalidOperationException("The principal has not been saved.");
            return IsDomain(p) ? new DirectoryEntry("LDAP://" + p.ctx.Name + "/" + AdsPath.Escape(p.DistinguishedName))
                : new DirectoryEntry($"WinNT://{HostModel.MachineName}/{p.Name}," + (p is GroupPrincipal ? "group" : "user"));
        }
    }
}
