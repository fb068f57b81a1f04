// Stand-in for System.DirectoryServices (ADSI): DirectoryEntry over the host model's domain (LDAP://, RootDSE) and this machine's accounts (WinNT://).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using WindowsHost;

namespace System.DirectoryServices
{
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException() { }
        public DirectoryServicesCOMException(string message) : base(message) { }
        public DirectoryServicesCOMException(string message, Exception inner) : base(message, inner) { }

        internal DirectoryServicesCOMException(HostError e) : base(e.Message, e.HResult)
        {
            ExtendedErrorMessage = e.Extended;
            int.TryParse(e.Extended.Split(':')[0], Globalization.NumberStyles.HexNumber, null, out int code);
            ExtendedError = code;
        }

        public int ExtendedError { get; }
        public string ExtendedErrorMessage { get; }
    }

    public class DirectoryEntry : IDisposable
    {
        private static readonly string[] Controls = { "1.2.840.113556.1.4.319", "1.2.840.113556.1.4.473", "1.2.840.113556.1.4.528", "1.2.840.113556.1.4.801", "1.2.840.113556.1.4.2066", "1.2.840.113556.1.4.2239" };
        private string path;
        private AdsPath parsed;
        private Guid guid;
        private PropertyCollection props;
        private ActiveDirectorySecurity security;
        /// <summary>rootdse, ldap, new (Children.Add, not yet committed), computer, user or group.</summary>
        internal string Kind;
        internal string Sid;
        internal string NewClass;

        public DirectoryEntry() : this("") { }

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        public string Path
        {
            get => path;
            set
            {
                path = value ?? "";
                parsed = null;
                Kind = null;
                props = null;
                security = null;
            }
        }

        internal AdsPath Parsed => parsed ?? (parsed = AdsPath.Parse(path));

        /// <summary>Whether the path binds to an object.</summary>
        public static bool Exists(string path)
        {
            try
            {
                new DirectoryEntry(path).Bind();
                return true;
            }
            catch (DirectoryServicesCOMException)
            {
                return false;
            }
        }

        internal Exception Err(HostError e) =>
            e.HResult == unchecked((int)0x80070005) ? new UnauthorizedAccessException(e.Message)
            : Parsed.WinNT ? new COMException(e.Message, e.HResult) : (Exception)new DirectoryServicesCOMException(e);

        internal void Bind()
        {
            if (Kind != null) return;
            try
            {
                HostModel.Read(m =>
                {
                    var p = Parsed;
                    if (p.WinNT)
                    {
                        Sid = AdsPath.WinNTSid(m, p, out bool group, out bool computer);
                        Kind = computer ? "computer" : group ? "group" : "user";
                    }
                    else if (!AdsPath.KnownServer(m, p.Server))
                        throw HostError.ServerDown();
                    else if (p.RootDse)
                        Kind = "rootdse";
                    else if (NewClass != null)
                        Kind = "new";
                    else
                    {
                        guid = (m.GetObject(p.Dn ?? m.DomainNC) ?? throw HostError.NoObject(m.DomainNC)).Guid;
                        Kind = "ldap";
                    }
                    return 0;
                });
            }
            catch (HostError e)
            {
                throw Err(e);
            }
        }

        private DirObject Obj(HostModel m) => m.GetObject(guid) ?? throw HostError.NoObject(m.DomainNC);

        internal string Dn
        {
            get
            {
                Bind();
                try { return Kind == "ldap" ? HostModel.Read(m => Obj(m).Dn) : HostModel.Read(m => Parsed.Dn ?? m.DomainNC); }
                catch (HostError e) { throw Err(e); }
            }
        }

        public string Name
        {
            get
            {
                Bind();
                if (Kind == "rootdse") return "";
                if (Kind == "computer") return HostModel.MachineName;
                if (Parsed.WinNT) return HostModel.Read(m => m.FindLocalUser(Sid)?.Name ?? m.FindLocalGroup(Sid)?.Name ?? m.GetObjectBySid(Sid)?.Sam);
                return HostModel.Rdn(Dn);
            }
        }

        public string SchemaClassName
        {
            get
            {
                Bind();
                switch (Kind)
                {
                    case "computer": return "Computer";
                    case "user": return "User";
                    case "group": return "Group";
                    case "rootdse": return "";
                    case "new": return NewClass;
                    default: return HostModel.Read(m => (string)Obj(m).A["objectClass"].Last());
                }
            }
        }

        public Guid Guid
        {
            get
            {
                Bind();
                return guid;
            }
        }

        public DirectoryEntry Parent
        {
            get
            {
                Bind();
                return Parsed.WinNT ? new DirectoryEntry("WinNT://" + HostModel.MachineName + ",computer") : new DirectoryEntry(Parsed.Prefix + AdsPath.Escape(HostModel.ParentDn(Dn)));
            }
        }

        public DirectoryEntries Children => new DirectoryEntries(this);

        public PropertyCollection Properties
        {
            get
            {
                if (props == null)
                {
                    Bind();
                    try { props = new PropertyCollection(HostModel.Read(Load)); }
                    catch (HostError e) { throw Err(e); }
                }
                return props;
            }
        }

        private static Dictionary<string, List<object>> D(params (string, object)[] values) =>
            values.Where(v => v.Item2 != null).ToDictionary(v => v.Item1, v => v.Item2 is object[] a ? a.ToList() : new List<object> { v.Item2 }, StringComparer.OrdinalIgnoreCase);

        private Dictionary<string, List<object>> Load(HostModel m)
        {
            switch (Kind)
            {
                case "new":
                    return D();
                case "ldap":
                    return m.Attrs(Obj(m));
                case "rootdse":
                    string nc = m.DomainNC, cfg = "CN=Configuration," + nc;
                    return D(("defaultNamingContext", nc), ("rootDomainNamingContext", nc), ("configurationNamingContext", cfg), ("dnsHostName", m.Domain.DcHost),
                        ("supportedControl", Controls.Cast<object>().ToArray()), ("highestCommittedUSN", m.Domain.Usn.ToString()));
                case "user":
                    var u = m.FindLocalUser(Sid);
                    if (u == null) return D(("Name", Name), ("objectSid", HostModel.SidBytes(Sid)));
                    var p = m.Local.Policy;
                    var expires = m.PasswordExpires(u);
                    return D(("Name", u.Name), ("FullName", u.FullName), ("Description", u.Description), ("objectSid", HostModel.SidBytes(u.Sid)),
                        ("UserFlags", u.Flags | (m.IsLockedOut(u) ? 0x10 : 0)), ("PasswordAge", u.PasswordLastSet == null ? 0 : (int)(DateTime.UtcNow - u.PasswordLastSet.Value).TotalSeconds),
                        ("PasswordExpired", u.MustChange || expires < DateTime.UtcNow ? 1 : 0), ("BadPasswordAttempts", u.BadPasswordCount),
                        ("MaxPasswordAge", p.MaximumPasswordAge * 86400), ("MinPasswordLength", p.MinimumPasswordLength), ("AccountExpirationDate", u.AccountExpires?.ToLocalTime()));
                case "group":
                    var g = m.FindLocalGroup(Sid);
                    return D(("Name", Name), ("Description", g?.Description), ("objectSid", HostModel.SidBytes(Sid)), ("groupType", g != null ? 4 : 2));
                default:
                    return D(("Name", HostModel.MachineName));
            }
        }

        public void CommitChanges()
        {
            Bind();
            var changes = props?.Changed ?? new List<PropertyValueCollection>();
            bool sd = security?.Changed == true;
            if (changes.Count == 0 && !sd && Kind != "new") return;
            if (Kind != "new" && Kind != "ldap") throw new NotSupportedException("The stand-in writes only LDAP objects through CommitChanges.");
            try
            {
                HostModel.Update(m =>
                {
                    if (Kind == "new")
                    {
                        guid = m.AddObject(Parsed.Dn, NewClass, changes.ToDictionary(c => c.PropertyName, c => c.Values, StringComparer.OrdinalIgnoreCase)).Guid;
                        Kind = "ldap";
                        NewClass = null;
                        return;
                    }
                    var o = Obj(m);
                    foreach (var c in changes)
                        m.Modify(o, c.PropertyName, c.Values);
                    if (sd)
                        m.Modify(o, "nTSecurityDescriptor", new object[] { security.Bytes });
                });
            }
            catch (HostError e)
            {
                throw Err(e);
            }
            props = null;
            security = null;
        }

        public void MoveTo(DirectoryEntry newParent)
        {
            Bind();
            string dn = null;
            try
            {
                var parentDn = newParent.Dn;
                HostModel.Update(m =>
                {
                    var o = Obj(m);
                    m.Move(o, parentDn);
                    dn = o.Dn;
                });
            }
            catch (HostError e)
            {
                throw Err(e);
            }
            Path = Parsed.Prefix + AdsPath.Escape(dn);
        }

        public void RefreshCache()
        {
            Bind();
            props = null;
            security = null;
            _ = Properties;
        }

        private static COMException Unknown() => new COMException("Unknown name. (Exception from HRESULT: 0x80020006 (DISP_E_UNKNOWNNAME))", unchecked((int)0x80020006));

        /// <summary>The ADSI methods the agent calls: SetPassword on users, Add and Remove (a member's ADsPath) on groups.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            Bind();
            try
            {
                HostModel.Update(m =>
                {
                    switch ((methodName ?? "").ToLowerInvariant())
                    {
                        case "setpassword":
                            var pw = Convert.ToString(args[0]);
                            if (Kind == "ldap" && Obj(m).Is("user")) m.SetDomainPassword(Obj(m), pw, false);
                            else if (Kind == "user") m.SetLocalPassword(m.FindLocalUser(Sid) ?? throw HostError.NoUser(), pw);
                            else throw Unknown();
                            break;
                        case "add":
                        case "remove":
                            bool add = HostModel.Eq(methodName, "add");
                            var target = AdsPath.Parse(Convert.ToString(args[0]));
                            var sid = target.WinNT ? AdsPath.WinNTSid(m, target, out _, out _) : (m.GetObject(target.Dn ?? "") ?? throw HostError.NoObject(m.DomainNC)).Sid;
                            var local = Kind == "group" ? m.FindLocalGroup(Sid) : null;
                            if (local != null)
                            {
                                if (add) m.AddLocalMember(local, sid);
                                else m.RemoveLocalMember(local, sid);
                            }
                            else if (Kind == "ldap" && Obj(m).Is("group"))
                                m.Modify(Obj(m), "member", new object[] { (m.GetObjectBySid(sid) ?? throw HostError.NoObject(m.DomainNC)).Dn }, add ? 0 : 1);
                            else
                                throw Unknown();
                            break;
                        default:
                            throw Unknown();
                    }
                });
                props = null;
                return null;
            }
            catch (HostError e)
            {
                throw new TargetInvocationException(Err(e));
            }
            catch (COMException e)
            {
                throw new TargetInvocationException(e);
            }
        }

        public object InvokeGet(string propertyName)
        {
            Bind();
            object value;
            if (Kind == "user" && HostModel.Eq(propertyName, "PasswordExpirationDate"))
                value = HostModel.Read(m => m.FindLocalUser(Sid) is LocalUser u ? m.PasswordExpires(u) : null)?.ToLocalTime();
            else
                value = Properties[propertyName].Value;
            return value ?? throw new TargetInvocationException(new COMException(HostError.NoProperty().Message, unchecked((int)0x8000500D)));
        }

        public ActiveDirectorySecurity ObjectSecurity
        {
            get => security ?? (security = new ActiveDirectorySecurity(Properties["nTSecurityDescriptor"].Value as byte[]));
            set
            {
                security = value;
                security.Changed = true;
            }
        }

        public void Close() { }

        public void Dispose() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            parent.Bind();
            return new DirectoryEntry(parent.Parsed.Prefix + AdsPath.Escape(name + "," + parent.Dn)) { NewClass = schemaClassName };
        }

        public IEnumerator GetEnumerator()
        {
            parent.Bind();
            string dn = parent.Kind == "ldap" ? parent.Dn : null;
            var paths = HostModel.Read(m => parent.Kind == "computer"
                ? m.Local.Users.Select(u => $"WinNT://{HostModel.MachineName}/{u.Name},user").Concat(m.Local.Groups.Select(g => $"WinNT://{HostModel.MachineName}/{g.Name},group")).ToList()
                : dn != null ? m.Scope(dn, 1).Select(o => parent.Parsed.Prefix + AdsPath.Escape(o.Dn)).ToList() : new List<string>());
            return paths.Select(p => new DirectoryEntry(p)).GetEnumerator();
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(Dictionary<string, List<object>> attrs)
        {
            foreach (var kv in attrs)
                values[kv.Key] = new PropertyValueCollection(kv.Key, kv.Value.ToList());
        }

        public PropertyValueCollection this[string propertyName] =>
            values.TryGetValue(propertyName, out var v) ? v : values[propertyName] = new PropertyValueCollection(propertyName, new List<object>());

        public bool Contains(string propertyName) => values.TryGetValue(propertyName, out var v) && v.Count > 0;

        public ICollection PropertyNames => values.Values.Where(v => v.Count > 0).Select(v => v.PropertyName).ToList();

        internal List<PropertyValueCollection> Changed => values.Values.Where(v => v.Changed).ToList();
    }

    public class PropertyValueCollection : IEnumerable
    {
        internal readonly List<object> Values;
        internal bool Changed;

        internal PropertyValueCollection(string name, List<object> values)
        {
            PropertyName = name;
            Values = values;
        }

        public string PropertyName { get; }

        public int Count => Values.Count;

        public object Value
        {
            get => Values.Count == 0 ? null : Values.Count == 1 ? Values[0] : Values.ToArray();
            set
            {
                Values.Clear();
                if (value is object[] a) Values.AddRange(a);
                else if (value != null) Values.Add(value);
                Changed = true;
            }
        }

        public object this[int index]
        {
            get => Values[index];
            set { Values[index] = value; Changed = true; }
        }

        public int Add(object value)
        {
            Values.Add(value);
            Changed = true;
            return Values.Count - 1;
        }

        public bool Contains(object value) => Values.Contains(value);

        public IEnumerator GetEnumerator() => Values.GetEnumerator();
    }

    [Flags]
    public enum ActiveDirectoryRights
    {
        CreateChild = 1, DeleteChild = 2, ListChildren = 4, Self = 8, ReadProperty = 0x10, WriteProperty = 0x20, DeleteTree = 0x40, ListObject = 0x80,
        ExtendedRight = 0x100, Delete = 0x10000, ReadControl = 0x20000, GenericExecute = 0x20004, GenericWrite = 0x20028, GenericRead = 0x20094,
        WriteDacl = 0x40000, WriteOwner = 0x80000, GenericAll = 0xF01FF, Synchronize = 0x100000, AccessSystemSecurity = 0x1000000
    }

    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type) : this(identity, adRights, type, Guid.Empty, false) { }

        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType) : this(identity, adRights, type, objectType, false) { }

        internal ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights rights, AccessControlType type, Guid objectType, bool inherited)
            : base(identity, (int)rights, inherited, InheritanceFlags.None, PropagationFlags.None, objectType, Guid.Empty, type) { }

        public ActiveDirectoryRights ActiveDirectoryRights => (ActiveDirectoryRights)AccessMask;
    }

    /// <summary>An object's nTSecurityDescriptor: its DACL read as rules and changed by AddAccessRule, written back by CommitChanges.</summary>
    public class ActiveDirectorySecurity
    {
        private readonly RawSecurityDescriptor sd;
        internal bool Changed;

        public ActiveDirectorySecurity() : this(null) { }

        internal ActiveDirectorySecurity(byte[] binary)
        {
            sd = binary != null ? new RawSecurityDescriptor(binary, 0)
                : new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent | ControlFlags.SelfRelative, null, null, null, new RawAcl(GenericAcl.AclRevisionDS, 0));
        }

        internal byte[] Bytes => HostModel.Bin(sd);

        public AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            var rules = new AuthorizationRuleCollection();
            foreach (var ace in sd.DiscretionaryAcl.OfType<QualifiedAce>())
            {
                if ((ace.IsInherited ? !includeInherited : !includeExplicit) || ace.AceQualifier != AceQualifier.AccessAllowed && ace.AceQualifier != AceQualifier.AccessDenied)
                    continue;
                IdentityReference id = ace.SecurityIdentifier;
                var name = targetType == typeof(NTAccount) ? HostModel.Read(m => m.NameOf(ace.SecurityIdentifier.Value)) : null;
                if (name != null && !name.StartsWith("S-1-")) id = new NTAccount(name);
                var objectType = ace is ObjectAce o && (o.ObjectAceFlags & ObjectAceFlags.ObjectAceTypePresent) != 0 ? o.ObjectAceType : Guid.Empty;
                rules.AddRule(new ActiveDirectoryAccessRule(id, (ActiveDirectoryRights)ace.AccessMask,
                    ace.AceQualifier == AceQualifier.AccessDenied ? AccessControlType.Deny : AccessControlType.Allow, objectType, ace.IsInherited));
            }
            return rules;
        }

        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            var sid = rule.IdentityReference as SecurityIdentifier
                ?? new SecurityIdentifier(HostModel.Read(m => m.ResolveAccount(rule.IdentityReference.Value))?.Sid ?? throw new IdentityNotMappedException("Some or all identity references could not be translated."));
            var q = rule.AccessControlType == AccessControlType.Deny ? AceQualifier.AccessDenied : AceQualifier.AccessAllowed;
            int mask = (int)rule.ActiveDirectoryRights;
            GenericAce ace = rule.ObjectType == Guid.Empty ? new CommonAce(AceFlags.None, q, mask, sid, false, null)
                : (GenericAce)new ObjectAce(AceFlags.None, q, mask, sid, ObjectAceFlags.ObjectAceTypePresent, rule.ObjectType, Guid.Empty, false, null);
            var acl = sd.DiscretionaryAcl;
            acl.InsertAce(q == AceQualifier.AccessDenied ? 0 : acl.Cast<GenericAce>().TakeWhile(a => !a.IsInherited).Count(), ace);
            Changed = true;
        }
    }
}
