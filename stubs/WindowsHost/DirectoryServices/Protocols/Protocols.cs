// Stand-in for System.DirectoryServices.Protocols: an LDAP connection to the host model's domain controller (modify with the policy-hints control, search, change-notification search).
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using WindowsHost;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public enum DirectoryAttributeOperation { Add = 0, Delete = 1, Replace = 2 }

    [Flags]
    public enum ReferralChasingOptions { None = 0, Subordinate = 0x20, External = 0x40, All = 0x60 }

    public enum PartialResultProcessing { NoPartialResultSupport = 0, ReturnPartialResults = 1, ReturnPartialResultsAndNotifyCallback = 2 }

    public enum ResultCode
    {
        Success = 0, OperationsError = 1, ProtocolError = 2, TimeLimitExceeded = 3, SizeLimitExceeded = 4, NoSuchAttribute = 16, ConstraintViolation = 19,
        AttributeOrValueExists = 20, NoSuchObject = 32, InvalidDNSyntax = 34, InsufficientAccessRights = 50, Busy = 51, Unavailable = 52, UnwillingToPerform = 53,
        NotAllowedOnNonLeaf = 66, EntryAlreadyExists = 68, Other = 80
    }

    public class DirectoryException : Exception
    {
        public DirectoryException() { }
        public DirectoryException(string message) : base(message) { }
        public DirectoryException(string message, Exception inner) : base(message, inner) { }
    }

    public class DirectoryOperationException : DirectoryException
    {
        public DirectoryOperationException(DirectoryResponse response, string message) : base(message)
        {
            Response = response;
        }

        public DirectoryResponse Response { get; }
    }

    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server)
        {
            Servers = new[] { server };
        }

        public string[] Servers { get; }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; } = 3;
        public ReferralChasingOptions ReferralChasing { get; set; } = ReferralChasingOptions.All;
        public bool Sealing { get; set; }
        public bool Signing { get; set; }
    }

    public class DirectoryControl
    {
        private readonly byte[] value;

        public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
        {
            Type = type;
            this.value = value;
            IsCritical = isCritical;
            ServerSide = serverSide;
        }

        public string Type { get; }
        public bool IsCritical { get; set; }
        public bool ServerSide { get; set; }
        public virtual byte[] GetValue() => value ?? new byte[0];
    }

    /// <summary>LDAP_SERVER_NOTIFICATION_OID: the search stays open and returns each changed object.</summary>
    public class DirectoryNotificationControl : DirectoryControl
    {
        public DirectoryNotificationControl() : base("1.2.840.113556.1.4.528", null, true, true) { }
    }

    public class DirectoryControlCollection : CollectionBase
    {
        public DirectoryControl this[int index] => (DirectoryControl)InnerList[index];
        public int Add(DirectoryControl control) => InnerList.Add(control ?? throw new ArgumentNullException(nameof(control)));
    }

    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
        public string RequestId { get; set; }
    }

    public class ModifyRequest : DirectoryRequest
    {
        public ModifyRequest() { }

        public ModifyRequest(string distinguishedName, params DirectoryAttributeModification[] modifications)
        {
            DistinguishedName = distinguishedName;
            Modifications.AddRange(modifications ?? new DirectoryAttributeModification[0]);
        }

        public string DistinguishedName { get; set; }
        internal List<DirectoryAttributeModification> Modifications { get; } = new List<DirectoryAttributeModification>();
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest() { }

        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes.AddRange(attributeList ?? new string[0]);
        }

        public string DistinguishedName { get; set; }
        public object Filter { get; set; }
        public SearchScope Scope { get; set; } = SearchScope.Subtree;
        public StringCollection Attributes { get; } = new StringCollection();
    }

    public abstract class DirectoryResponse
    {
        internal DirectoryResponse(string dn, ResultCode code, string message)
        {
            DistinguishedName = dn;
            ResultCode = code;
            ErrorMessage = message;
        }

        public string DistinguishedName { get; }
        public virtual ResultCode ResultCode { get; }
        public virtual string ErrorMessage { get; }
        public virtual string MatchedDN => "";
    }

    public class ModifyResponse : DirectoryResponse
    {
        internal ModifyResponse(string dn, ResultCode code, string message) : base(dn, code, message) { }
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse(string dn, List<SearchResultEntry> entries) : base(dn, ResultCode.Success, "")
        {
            Entries = new SearchResultEntryCollection(entries);
        }

        public SearchResultEntryCollection Entries { get; }
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        internal SearchResultEntryCollection(IEnumerable<SearchResultEntry> entries)
        {
            InnerList.AddRange(entries.ToList());
        }

        public SearchResultEntry this[int index] => (SearchResultEntry)InnerList[index];
    }

    public class PartialResultsCollection : ReadOnlyCollectionBase
    {
        internal PartialResultsCollection(IEnumerable<object> items)
        {
            InnerList.AddRange(items.ToList());
        }

        public object this[int index] => InnerList[index];
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(string dn, IEnumerable<DirectoryAttribute> attributes)
        {
            DistinguishedName = dn;
            Attributes = new SearchResultAttributeCollection(attributes);
        }

        public string DistinguishedName { get; }
        public SearchResultAttributeCollection Attributes { get; }
    }

    /// <summary>The entry's attributes, keyed by lower-case name.</summary>
    public class SearchResultAttributeCollection : DictionaryBase
    {
        internal SearchResultAttributeCollection(IEnumerable<DirectoryAttribute> attributes)
        {
            foreach (var a in attributes)
                Dictionary.Add(a.Name.ToLowerInvariant(), a);
        }

        public DirectoryAttribute this[string attributeName] => (DirectoryAttribute)Dictionary[attributeName.ToLowerInvariant()];
        public ICollection AttributeNames => Dictionary.Keys;
        public ICollection Values => Dictionary.Values;
        public bool Contains(string attributeName) => Dictionary.Contains(attributeName.ToLowerInvariant());
    }

    /// <summary>An attribute's values as the wire gives them: string when the value is text, byte[] otherwise.</summary>
    public class DirectoryAttribute : CollectionBase
    {
        public DirectoryAttribute() { }
        public DirectoryAttribute(string name, string value) : this(name, (object)value) { }
        public DirectoryAttribute(string name, byte[] value) : this(name, (object)value) { }

        public DirectoryAttribute(string name, params object[] values)
        {
            Name = name;
            foreach (var v in values ?? throw new ArgumentNullException(nameof(values)))
                InnerList.Add(v is string || v is byte[] ? v : throw new ArgumentException("The value has an invalid type.", nameof(values)));
        }

        public string Name { get; set; }

        public object this[int index]
        {
            get => InnerList[index];
            set => InnerList[index] = value;
        }

        public int Add(string value) => InnerList.Add(value ?? throw new ArgumentNullException(nameof(value)));
        public int Add(byte[] value) => InnerList.Add(value ?? throw new ArgumentNullException(nameof(value)));

        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(string))
                return InnerList.Cast<object>().Select(v => v is byte[] b ? Encoding.UTF8.GetString(b) : v).ToArray();
            if (valuesType == typeof(byte[]))
                return InnerList.Cast<object>().Select(v => v is string s ? Encoding.UTF8.GetBytes(s) : v).ToArray();
            throw new ArgumentException("The value type must be string or byte[].", nameof(valuesType));
        }
    }

    public class DirectoryAttributeModification : DirectoryAttribute
    {
        public DirectoryAttributeOperation Operation { get; set; } = DirectoryAttributeOperation.Replace;
    }

    public static class BerConverter
    {
        /// <summary>BER encoding for the format characters { } i e s o.</summary>
        public static byte[] Encode(string format, params object[] value)
        {
            var stack = new Stack<List<byte>>();
            var cur = new List<byte>();
            int k = 0;
            foreach (char c in format)
            {
                switch (c)
                {
                    case '{': stack.Push(cur); cur = new List<byte>(); break;
                    case '}': var inner = cur; cur = stack.Pop(); Tlv(cur, 0x30, inner.ToArray()); break;
                    case 'i': case 'e': Tlv(cur, c == 'i' ? 2 : 10, Int(Convert.ToInt32(value[k++]))); break;
                    case 's': Tlv(cur, 4, Encoding.UTF8.GetBytes((string)value[k++])); break;
                    case 'o': Tlv(cur, 4, (byte[])value[k++]); break;
                    default: throw new ArgumentException("Format string contains undefined character: " + c);
                }
            }
            return cur.ToArray();
        }

        private static byte[] Int(int v)
        {
            var b = BitConverter.GetBytes(v).Reverse().ToList();
            while (b.Count > 1 && (b[0] == 0 && b[1] < 0x80 || b[0] == 0xFF && b[1] >= 0x80)) b.RemoveAt(0);
            return b.ToArray();
        }

        private static void Tlv(List<byte> to, int tag, byte[] content)
        {
            to.Add((byte)tag);
            if (content.Length < 0x80) to.Add((byte)content.Length);
            else
            {
                var len = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(x => x == 0).ToArray();
                to.Add((byte)(0x80 | len.Length));
                to.AddRange(len);
            }
            to.AddRange(content);
        }
    }

    public class LdapConnection : IDisposable
    {
        private const string PolicyHints = "1.2.840.113556.1.4.2239", PolicyHintsDeprecated = "1.2.840.113556.1.4.2066";
        private readonly List<Pending> open = new List<Pending>();

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            Directory = identifier;
        }

        public LdapDirectoryIdentifier Directory { get; }
        public bool AutoBind { get; set; } = true;
        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        private void Connect()
        {
            if (!HostModel.Read(m => AdsPath.KnownServer(m, Directory.Servers.FirstOrDefault())))
                throw new LdapException(81, "The LDAP server is unavailable.");
        }

        public void Bind() => Connect();

        private static string Text(ResultCode c)
        {
            switch (c)
            {
                case ResultCode.ConstraintViolation: return "A constraint violation occurred.";
                case ResultCode.NoSuchObject: return "The object does not exist.";
                case ResultCode.UnwillingToPerform: return "The server cannot handle directory requests.";
                case ResultCode.InsufficientAccessRights: return "The user has insufficient access rights.";
                case ResultCode.EntryAlreadyExists: return "The object already exists.";
                case ResultCode.AttributeOrValueExists: return "The attribute exists or the value has been assigned.";
                case ResultCode.NoSuchAttribute: return "The attribute does not exist.";
                default: return "An operation error occurred.";
            }
        }

        private static IEnumerable<DirectoryAttribute> Wire(Dictionary<string, List<object>> attrs, StringCollection wanted)
        {
            bool all = wanted.Count == 0 || wanted.Contains("*");
            return attrs.Where(a => a.Value.Count > 0 && (all && !HostModel.Eq(a.Key, "nTSecurityDescriptor") || wanted.Cast<string>().Any(w => HostModel.Eq(w, a.Key))))
                .Select(a => new DirectoryAttribute(a.Key, a.Value.Select(v => v is byte[] ? v : Convert.ToString(v, HostModel.Inv)).ToArray()));
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            Connect();
            if (request is SearchRequest s)
            {
                var match = LdapFilter.Parse(s.Filter as string ?? "(objectClass=*)");
                return HostModel.Read(m =>
                {
                    if (m.GetObject(s.DistinguishedName ?? "") == null)
                        throw new DirectoryOperationException(new SearchResponse(s.DistinguishedName, new List<SearchResultEntry>()), Text(ResultCode.NoSuchObject));
                    return new SearchResponse(s.DistinguishedName, m.Scope(s.DistinguishedName, (int)s.Scope).Where(o => match(a => m.Get(o, a)))
                        .Select(o => new SearchResultEntry(o.Dn, Wire(m.Attrs(o), s.Attributes))).ToList());
                });
            }
            if (!(request is ModifyRequest r))
                throw new NotSupportedException("The stand-in serves modify and search requests.");
            bool hints = r.Controls.Cast<DirectoryControl>().Any(c => (c.Type == PolicyHints || c.Type == PolicyHintsDeprecated) && c.GetValue().SequenceEqual(BerConverter.Encode("{i}", 1)));
            try
            {
                HostModel.Update(m =>
                {
                    var o = m.GetObject(r.DistinguishedName ?? "") ?? throw HostError.NoObject(m.DomainNC);
                    foreach (var mod in r.Modifications)
                    {
                        var values = mod.GetValues(typeof(byte[])).ToList();
                        if (HostModel.Eq(mod.Name, "unicodePwd") && mod.Operation == DirectoryAttributeOperation.Replace && values.Count == 1)
                            m.SetDomainPassword(o, Encoding.Unicode.GetString((byte[])values[0]).Trim('"'), hints);
                        else
                            m.Modify(o, mod.Name, mod.Cast<object>().ToList(), (int)mod.Operation);
                    }
                });
            }
            catch (HostError e)
            {
                var code = (ResultCode)e.Ldap;
                throw new DirectoryOperationException(new ModifyResponse(r.DistinguishedName, code, e.Extended), Text(code));
            }
            return new ModifyResponse(r.DistinguishedName, ResultCode.Success, "");
        }

        /// <summary>A search with DirectoryNotificationControl stays open: each change to an object in its scope that matches its filter becomes a partial result and calls the callback.</summary>
        public IAsyncResult BeginSendRequest(DirectoryRequest request, TimeSpan requestTimeout, PartialResultProcessing partialMode, AsyncCallback callback, object state)
        {
            Connect();
            var s = request as SearchRequest;
            if (s == null || !s.Controls.Cast<DirectoryControl>().Any(c => c is DirectoryNotificationControl || c.Type == "1.2.840.113556.1.4.528"))
                throw new NotSupportedException("The stand-in serves asynchronous change-notification searches only.");
            var match = LdapFilter.Parse(s.Filter as string ?? "(objectClass=*)");
            var baseDn = s.DistinguishedName ?? "";
            var p = new Pending(state);
            p.Watcher = (dn, attrs) =>
            {
                bool inScope = s.Scope == SearchScope.Base ? HostModel.Eq(dn, baseDn) : s.Scope == SearchScope.OneLevel ? HostModel.Eq(HostModel.ParentDn(dn), baseDn) : HostModel.Under(dn, baseDn);
                if (!inScope || !match(a => attrs.TryGetValue(a, out var l) ? l : new List<object>())) return;
                lock (p) p.Entries.Add(new SearchResultEntry(dn, Wire(attrs, s.Attributes).ToList()));
                ThreadPool.QueueUserWorkItem(_ => callback?.Invoke(p));
            };
            lock (HostModel.Sync)
            {
                if (HostModel.Current.GetObject(baseDn) == null)
                    throw new DirectoryOperationException(new SearchResponse(baseDn, new List<SearchResultEntry>()), Text(ResultCode.NoSuchObject));
                HostModel.Watchers.Add(p.Watcher);
            }
            // The model file is read again each second, so changes written by another process reach the watcher too.
            p.Poll = new Timer(_ =>
            {
                try { HostModel.Read(m => m); }
                catch (Exception) { }
            }, null, 1000, 1000);
            lock (open) open.Add(p);
            return p;
        }

        public PartialResultsCollection GetPartialResults(IAsyncResult asyncResult)
        {
            var p = asyncResult as Pending ?? throw new ArgumentException("Invalid asynchronous result.", nameof(asyncResult));
            lock (p)
            {
                var c = new PartialResultsCollection(p.Entries);
                p.Entries.Clear();
                return c;
            }
        }

        public void Abort(IAsyncResult asyncResult)
        {
            if (!(asyncResult is Pending p)) return;
            lock (HostModel.Sync) HostModel.Watchers.Remove(p.Watcher);
            p.Poll?.Dispose();
            lock (open) open.Remove(p);
            p.Done.Set();
            p.IsCompleted = true;
        }

        public void Dispose()
        {
            List<Pending> all;
            lock (open) all = open.ToList();
            foreach (var p in all) Abort(p);
        }

        private class Pending : IAsyncResult
        {
            internal readonly List<object> Entries = new List<object>();
            internal readonly ManualResetEvent Done = new ManualResetEvent(false);
            internal Action<string, Dictionary<string, List<object>>> Watcher;
            internal Timer Poll;

            internal Pending(object state)
            {
                AsyncState = state;
            }

            public object AsyncState { get; }
            public WaitHandle AsyncWaitHandle => Done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted { get; internal set; }
        }
    }
}
