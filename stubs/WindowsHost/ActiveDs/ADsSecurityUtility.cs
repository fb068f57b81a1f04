// Stand-in for ActiveDs's ADsSecurityUtility (the ADSI COM class): converts a raw security descriptor into the IADsSecurityDescriptor/ACL/ACE dispatch objects ADSI gives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.AccessControl;
using WindowsHost;

namespace ActiveDs
{
    public enum ADS_SD_FORMAT_ENUM { ADS_SD_FORMAT_IID = 1, ADS_SD_FORMAT_RAW = 2, ADS_SD_FORMAT_HEXSTRING = 3 }

    public enum ADS_ACETYPE_ENUM
    {
        ADS_ACETYPE_ACCESS_ALLOWED = 0, ADS_ACETYPE_ACCESS_DENIED = 1, ADS_ACETYPE_SYSTEM_AUDIT = 2,
        ADS_ACETYPE_ACCESS_ALLOWED_OBJECT = 5, ADS_ACETYPE_ACCESS_DENIED_OBJECT = 6, ADS_ACETYPE_SYSTEM_AUDIT_OBJECT = 7
    }

    public class ADsSecurityUtility
    {
        public object ConvertSecurityDescriptor(object varSD, int lDataFormat, int lOutFormat)
        {
            byte[] raw = lDataFormat == (int)ADS_SD_FORMAT_ENUM.ADS_SD_FORMAT_RAW ? varSD as byte[]
                : lDataFormat == (int)ADS_SD_FORMAT_ENUM.ADS_SD_FORMAT_HEXSTRING && varSD is string hex ? Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray()
                : null;
            if (raw == null) throw new COMException("The parameter is incorrect.", unchecked((int)0x80070057));
            if (lOutFormat == (int)ADS_SD_FORMAT_ENUM.ADS_SD_FORMAT_RAW) return raw;
            if (lOutFormat == (int)ADS_SD_FORMAT_ENUM.ADS_SD_FORMAT_HEXSTRING) return BitConverter.ToString(raw).Replace("-", "");
            var sd = new RawSecurityDescriptor(raw, 0);
            string Name(System.Security.Principal.SecurityIdentifier s) => s == null ? null : HostModel.Read(m => m.NameOf(s.Value));
            var aces = (sd.DiscretionaryAcl?.Cast<GenericAce>() ?? new GenericAce[0]).Select(a =>
            {
                var o = a as ObjectAce;
                string Type(ObjectAceFlags f, Guid g) => o != null && (o.ObjectAceFlags & f) != 0 ? g.ToString("B").ToUpperInvariant() : null;
                return Dispatch.Make(new Dictionary<string, object>
                {
                    ["Trustee"] = Name((a as KnownAce)?.SecurityIdentifier), ["AccessMask"] = (a as KnownAce)?.AccessMask ?? 0, ["AceType"] = (int)a.AceType,
                    ["AceFlags"] = (int)a.AceFlags, ["Flags"] = o == null ? 0 : (int)o.ObjectAceFlags,
                    ["ObjectType"] = Type(ObjectAceFlags.ObjectAceTypePresent, o?.ObjectAceType ?? Guid.Empty),
                    ["InheritedObjectType"] = Type(ObjectAceFlags.InheritedObjectAceTypePresent, o?.InheritedObjectAceType ?? Guid.Empty),
                }, null);
            }).ToList();
            var acl = Dispatch.Make(new Dictionary<string, object> { ["AclRevision"] = (int)(sd.DiscretionaryAcl?.Revision ?? 4), ["AceCount"] = aces.Count }, aces);
            return Dispatch.Make(new Dictionary<string, object>
            {
                ["DiscretionaryAcl"] = acl, ["Owner"] = Name(sd.Owner), ["Group"] = Name(sd.Group), ["Revision"] = 1, ["Control"] = (int)sd.ControlFlags,
            }, null);
        }
    }

    /// <summary>An IDispatch-like object: property gets and sets by name, and GetEnumerator over its items; it casts to whichever IADs* interface the caller declares.</summary>
    internal class Dispatch : RealProxy, IRemotingTypeInfo
    {
        private readonly Dictionary<string, object> props;
        private readonly List<object> items;

        private Dispatch(Dictionary<string, object> props, List<object> items) : base(typeof(MarshalByRefObject))
        {
            this.props = props;
            this.items = items;
        }

        internal static object Make(Dictionary<string, object> props, List<object> items) => new Dispatch(props, items).GetTransparentProxy();

        public string TypeName { get; set; } = "System.__ComObject";

        public bool CanCastTo(Type fromType, object o) => fromType.IsInterface && (fromType.Name.StartsWith("IADs") || fromType == typeof(IEnumerable) && items != null);

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var name = call.MethodName;
            object result = null;
            if (name == "GetEnumerator")
                result = (items ?? new List<object>()).GetEnumerator();
            else if (name.StartsWith("get_"))
                result = props.TryGetValue(name.Substring(4), out var v) ? v : null;
            else if (name.StartsWith("set_"))
                props[name.Substring(4)] = call.InArgs[0];
            else if (name == "ToString")
                result = "System.__ComObject";
            else if (name == "GetHashCode")
                result = props.GetHashCode();
            else if (name == "Equals")
                result = ReferenceEquals(call.InArgs[0], GetTransparentProxy());
            else
                return new ReturnMessage(new COMException("Unknown name.", unchecked((int)0x80020006)), call);
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
