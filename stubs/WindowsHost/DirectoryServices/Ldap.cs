// Stand-in for the domain controller's LDAP filter evaluation and ADSI's ADsPath parsing (LDAP:// and WinNT://), over the host model.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using G = System.Func<string, System.Collections.Generic.List<object>>;

namespace WindowsHost
{
    /// <summary>RFC 4515 filters as AD evaluates them: &amp; | ! = * &gt;= &lt;= ~=, \XX escapes, bitwise rules 1.2.840.113556.1.4.803/804, objectCategory by class name.</summary>
    internal static class LdapFilter
    {
        public static Func<G, bool> Parse(string filter)
        {
            var f = (filter ?? "").Trim();
            if (f.Length > 0 && f[0] != '(') f = "(" + f + ")";
            int i = 0;
            var r = Item(f, ref i);
            if (i != f.Length) throw Bad(filter);
            return r;
        }

        private static Exception Bad(string f) => new ArgumentException($"The ({f}) search filter is invalid.");

        private static Func<G, bool> Item(string f, ref int i)
        {
            if (i >= f.Length - 1 || f[i] != '(') throw Bad(f);
            i++;
            Func<G, bool> r;
            char c = f[i];
            if (c == '&' || c == '|')
            {
                i++;
                var parts = new List<Func<G, bool>>();
                while (i < f.Length && f[i] == '(') parts.Add(Item(f, ref i));
                r = c == '&' ? (Func<G, bool>)(g => parts.All(p => p(g))) : g => parts.Any(p => p(g));
            }
            else
            {
                // AD also takes "(!attr=value)", a negated item without its own parentheses.
                bool not = c == '!';
                if (not) i++;
                Func<G, bool> p;
                if (not && f[i] == '(')
                    p = Item(f, ref i);
                else
                {
                    int end = f.IndexOf(')', i);
                    if (end < 0) throw Bad(f);
                    p = Simple(f.Substring(i, end - i), f);
                    i = end;
                }
                r = not ? g => !p(g) : p;
            }
            if (i >= f.Length || f[i] != ')') throw Bad(f);
            i++;
            return r;
        }

        private static Func<G, bool> Simple(string s, string f)
        {
            int eq = s.IndexOf('=');
            if (eq <= 0) throw Bad(f);
            string attr = s.Substring(0, eq), value = s.Substring(eq + 1), rule = null;
            char op = '=';
            if ("<>~".IndexOf(attr[attr.Length - 1]) >= 0)
            {
                op = attr[attr.Length - 1];
                attr = attr.Substring(0, attr.Length - 1);
            }
            else if (attr.EndsWith(":"))
            {
                var parts = attr.TrimEnd(':').Split(':');
                attr = parts[0];
                rule = parts.Last();
                op = ':';
            }
            if (op == '=' && value == "*")
                return g => g(attr).Count > 0;
            if (op == '=' && value.Contains("*"))
            {
                var pieces = value.Split('*').Select(p => Encoding.UTF8.GetString(Unescape(p))).ToList();
                return g => g(attr).Any(v => v is string sv && Substring(sv, pieces));
            }
            var raw = Unescape(value);
            return g => g(attr).Any(v => Match(attr, v, raw, op, rule));
        }

        private static bool Substring(string v, List<string> p)
        {
            if (!v.StartsWith(p[0], StringComparison.OrdinalIgnoreCase)) return false;
            int pos = p[0].Length;
            for (int k = 1; k < p.Count - 1; k++)
            {
                int j = v.IndexOf(p[k], pos, StringComparison.OrdinalIgnoreCase);
                if (j < 0) return false;
                pos = j + p[k].Length;
            }
            var last = p[p.Count - 1];
            return v.Length - pos >= last.Length && v.EndsWith(last, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Match(string attr, object v, byte[] raw, char op, string rule)
        {
            string text = Encoding.UTF8.GetString(raw);
            if (v is byte[] b)
            {
                if (text.StartsWith("S-1-"))
                    try { raw = HostModel.SidBytes(text); } catch (Exception) { }
                return (op == '=' || op == '~' || op == ':' && rule == null) && b.SequenceEqual(raw);
            }
            if (v is int || v is long)
            {
                long x = Convert.ToInt64(v);
                if (!long.TryParse(text, out long n)) return false;
                switch (op)
                {
                    case '>': return x >= n;
                    case '<': return x <= n;
                    case ':': return rule == "1.2.840.113556.1.4.803" ? (x & n) == n : rule == "1.2.840.113556.1.4.804" ? (x & n) != 0 : x == n;
                    default: return x == n;
                }
            }
            string sv = Convert.ToString(v, HostModel.Inv);
            if (HostModel.Eq(attr, "objectCategory") && text.IndexOf('=') < 0)
            {
                sv = HostModel.RdnValue(sv).Replace("-", "");
                text = text.Replace("-", "");
            }
            int c = string.Compare(sv, text, StringComparison.OrdinalIgnoreCase);
            return op == '>' ? c >= 0 : op == '<' ? c <= 0 : c == 0;
        }

        internal static byte[] Unescape(string s)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                {
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    bytes.AddRange(Encoding.UTF8.GetBytes(s[i].ToString()));
            }
            return bytes.ToArray();
        }
    }

    /// <summary>An ADsPath: LDAP://[server/]DN, LDAP://[server/]RootDSE, "" (the default naming context), WinNT://[domain/]machine[/name][,class].</summary>
    internal class AdsPath
    {
        public bool WinNT;
        public string Server = "";
        /// <summary>LDAP: the DN, null for the default naming context. WinNT: the path's parts.</summary>
        public string Dn;
        public bool RootDse;
        public string[] Parts;
        public string Class;

        public static AdsPath Parse(string path)
        {
            var p = new AdsPath();
            path = path ?? "";
            if (path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
            {
                var rest = path.Substring(8);
                int comma = rest.LastIndexOf(',');
                if (comma > 0) { p.Class = rest.Substring(comma + 1); rest = rest.Substring(0, comma); }
                p.WinNT = true;
                p.Parts = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                return p;
            }
            if (path.Length > 0 && !path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                throw new System.Runtime.InteropServices.COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));
            var r = path.Length == 0 ? "" : path.Substring(7);
            int slash = -1;
            for (int i = 0; i < r.Length && slash < 0; i++)
            {
                if (r[i] == '\\') i++;
                else if (r[i] == '/') slash = i;
            }
            var first = slash < 0 ? r : r.Substring(0, slash);
            if (first.Contains("=") || first.Length == 0 || HostModel.Eq(first, "RootDSE") && slash < 0)
                p.Dn = r;
            else
            {
                p.Server = first;
                p.Dn = slash < 0 ? "" : r.Substring(slash + 1);
            }
            p.Dn = p.Dn.Replace("\\/", "/");
            if (HostModel.Eq(p.Dn, "RootDSE")) p.RootDse = true;
            if (p.Dn.Length == 0) p.Dn = null;
            return p;
        }

        /// <summary>"LDAP://server/" or "LDAP://" for paths built from this one.</summary>
        public string Prefix => "LDAP://" + (Server.Length > 0 ? Server + "/" : "");

        public static string Escape(string dn) => dn.Replace("/", "\\/");

        /// <summary>The names this domain's controller answers to (the domain's DNS and NetBIOS names, the DC's host names, this machine when it is the DC).</summary>
        public static bool KnownServer(HostModel m, string server)
        {
            var h = (server ?? "").Split(':')[0];
            var d = m.Domain;
            return d.Joined && (h.Length == 0 || new[] { d.DnsName, d.NetBiosName, d.DcName, d.DcHost, "localhost", "127.0.0.1" }.Any(n => HostModel.Eq(n, h))
                || HostModel.Eq(h, HostModel.MachineName) && HostModel.Eq(d.DcName, HostModel.MachineName));
        }

        /// <summary>The SID a WinNT path names: this machine's users and groups, or the domain's accounts (WinNT://CORP/name).</summary>
        public static string WinNTSid(HostModel m, AdsPath p, out bool group, out bool computer)
        {
            group = computer = false;
            var parts = p.Parts;
            bool Local(string n) => HostModel.Eq(n, HostModel.MachineName) || n == "." || HostModel.Eq(n, "localhost");
            if (parts.Length == 1 && Local(parts[0]))
            {
                computer = true;
                return null;
            }
            if (parts.Length == 1 && parts[0].StartsWith("S-1-"))
                return parts[0];
            bool isLocal = parts.Length == 3 || parts.Length == 2 && Local(parts[0]);
            if (parts.Length < 2 || parts.Length > 3 || !isLocal && !HostModel.Eq(parts[0], m.Domain.NetBiosName) && !HostModel.Eq(parts[0], m.Domain.DnsName))
                throw new System.Runtime.InteropServices.COMException("The network path was not found.", unchecked((int)0x80070035));
            var name = parts.Last();
            bool wantGroup = HostModel.Eq(p.Class, "group"), wantUser = HostModel.Eq(p.Class, "user");
            if (isLocal)
            {
                var u = wantGroup ? null : m.FindLocalUser(name);
                var g = wantUser || u != null ? null : m.FindLocalGroup(name);
                group = g != null;
                return u?.Sid ?? g?.Sid ?? throw (wantGroup ? HostError.NoGroup() : HostError.NoUser());
            }
            var o = m.FindSam(name) ?? throw HostError.NoUser();
            group = o.Is("group");
            return o.Sid;
        }
    }
}
