// Stand-in for the PowerShell language engine: the subset the agent's scripts use (statements, if/else, variables, comparisons, members, pipelines); cmdlets are in Cmdlets.cs.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    internal class TerminatingException : RuntimeException
    {
        public TerminatingException(string message) : base(message) { }
    }

    internal class ScriptBlockText
    {
        internal ScriptBlockText(string text) { Text = text; }
        internal string Text { get; }
        public override string ToString() => Text;
    }

    internal partial class Engine
    {
        private enum K { Word, Param, Str, Num, Var, Punct, NL, End }

        private class Tok
        {
            public K K;
            public string S;
            public object V;
            public int Pos;
        }

        private readonly List<string> _modules;
        private readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<ErrorRecord> Errors = new List<ErrorRecord>();
        private bool _filter;
        private object _current;
        private string _text;
        private List<Tok> _t;
        private int _p;

        internal Engine(IEnumerable<string> modules = null) { _modules = modules?.ToList() ?? new List<string>(); }

        /// <summary>Runs the commands as one pipeline, each feeding the next, in order.</summary>
        internal Collection<PSObject> Run(IEnumerable<Command> commands)
        {
            var input = new List<object>();
            foreach (var c in commands)
            {
                if (c.IsScript)
                {
                    var output = new List<object>();
                    try
                    {
                        Exec(Parse(c.CommandText), output);
                    }
                    catch (ParseException e)
                    {
                        Errors.Add(new ErrorRecord(e));
                    }
                    input = output;
                }
                else
                {
                    var args = c.Parameters.Select(p => (p.Name, p.Value)).ToList();
                    var i = input;
                    input = new List<object>();
                    Exec(new List<Action<List<object>>> { o => o.AddRange(RunCommand(c.CommandText, args, i)) }, input);
                }
            }
            return new Collection<PSObject>(input.Select(PSObject.AsPSObject).ToList());
        }

        private void Exec(List<Action<List<object>>> statements, List<object> output)
        {
            foreach (var s in statements)
            {
                try
                {
                    s(output);
                }
                catch (TerminatingException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Errors.Add(new ErrorRecord(e is TargetInvocationException t ? t.InnerException : e));
                }
            }
        }

        /// <summary>Evaluates an AD -Filter script block such as {Name -eq 'x'} against one object.</summary>
        internal static bool Filter(object filter, object item)
        {
            string text = Convert.ToString(filter).Trim();
            if (text == "*")
                return true;
            var e = new Engine { _filter = true, _current = item };
            e.Lex(text);
            var expr = e.Expr();
            if (e.Peek.K != K.End)
                throw e.Unexpected();
            return IsTrue(expr());
        }

        // ---- lexer ----

        private static bool IsDash(char c) => c == '-' || c == '\u2013' || c == '\u2014' || c == '\u2015';

        private void Lex(string s)
        {
            _text = s;
            _t = new List<Tok>();
            _p = 0;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int start = i;
                if (c == '\n' || c == '\r')
                {
                    _t.Add(new Tok { K = K.NL, S = "\n", Pos = i++ });
                }
                else if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '#')
                {
                    while (i < s.Length && s[i] != '\n')
                        i++;
                }
                else if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length)
                            throw new ParseException($"The string is missing the terminator: {c}.");
                        if (s[i] == '`' && c == '"' && i + 1 < s.Length)
                        {
                            sb.Append(s[i + 1]);
                            i += 2;
                            continue;
                        }
                        if (s[i] == c)
                        {
                            if (i + 1 < s.Length && s[i + 1] == c)
                            {
                                sb.Append(c);
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    _t.Add(new Tok { K = K.Str, S = sb.ToString(), V = c == '"', Pos = start });
                }
                else if (c == '$')
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == ':'))
                        i++;
                    _t.Add(new Tok { K = K.Var, S = s.Substring(start + 1, i - start - 1), Pos = start });
                }
                else if (char.IsDigit(c) || (IsDash(c) && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                        i++;
                    string n = "-" + s.Substring(start + 1, i - start - 1);
                    if (!IsDash(c))
                        n = s.Substring(start, i - start);
                    _t.Add(new Tok { K = K.Num, S = n, V = n.Contains(".") ? (object)double.Parse(n, CultureInfo.InvariantCulture) : int.Parse(n, CultureInfo.InvariantCulture), Pos = start });
                }
                else if (IsDash(c) && i + 1 < s.Length && char.IsLetter(s[i + 1]))
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                        i++;
                    if (i < s.Length && s[i] == ':')
                        i++;
                    _t.Add(new Tok { K = K.Param, S = s.Substring(start + 1, i - start - 1), Pos = start });
                }
                else if ("(){};|,=.".IndexOf(c) >= 0)
                {
                    _t.Add(new Tok { K = K.Punct, S = c.ToString(), Pos = i++ });
                }
                else
                {
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && "(){};|,=.'\"#".IndexOf(s[i]) < 0)
                        i++;
                    _t.Add(new Tok { K = K.Word, S = s.Substring(start, i - start), Pos = start });
                }
            }
            _t.Add(new Tok { K = K.End, S = "<end>", Pos = s.Length });
        }

        // ---- parser: builds closures ----

        private Tok Peek => _t[_p];

        private Tok Next() => _t[_p++];

        private bool IsP(string punct) => Peek.K == K.Punct && Peek.S == punct;

        private bool IsWord(string word) => Peek.K == K.Word && Peek.S.Equals(word, StringComparison.OrdinalIgnoreCase);

        private bool AtEndOfCommand => Peek.K == K.NL || Peek.K == K.End || IsP(";") || IsP("|") || IsP(")") || IsP("}");

        private ParseException Unexpected() => new ParseException($"Unexpected token '{Peek.S}' in expression or statement.");

        private void SkipNL()
        {
            while (Peek.K == K.NL)
                _p++;
        }

        private void Expect(string punct)
        {
            if (!IsP(punct))
                throw new ParseException($"Missing '{punct}'.");
            _p++;
        }

        private List<Action<List<object>>> Parse(string text)
        {
            Lex(text);
            var list = Statements();
            if (Peek.K != K.End)
                throw Unexpected();
            return list;
        }

        private List<Action<List<object>>> Statements()
        {
            var list = new List<Action<List<object>>>();
            while (true)
            {
                while (IsP(";") || Peek.K == K.NL)
                    _p++;
                if (Peek.K == K.End || IsP("}"))
                    return list;
                list.Add(Statement());
                if (!(IsP(";") || Peek.K == K.NL || Peek.K == K.End || IsP("}")))
                    throw Unexpected();
            }
        }

        private Action<List<object>> Statement()
        {
            if (IsWord("if"))
            {
                var branches = new List<(Func<object> Condition, List<Action<List<object>>> Body)>();
                _p++;
                branches.Add((Condition(), Block()));
                int save = _p;
                SkipNL();
                if (IsWord("else"))
                {
                    _p++;
                    branches.Add((() => true, Block()));
                }
                else
                {
                    _p = save;
                }
                return o =>
                {
                    var taken = branches.FirstOrDefault(b => IsTrue(b.Condition()));
                    if (taken.Body != null)
                        Exec(taken.Body, o);
                };
            }
            if (Peek.K == K.Var && _t[_p + 1].K == K.Punct && _t[_p + 1].S == "=")
            {
                string name = Next().S;
                _p++;
                SkipNL();
                var value = Pipeline();
                return o => _vars[name] = Single(value(new List<object>()));
            }
            var pipe = Pipeline();
            return o => o.AddRange(pipe(new List<object>()));
        }

        private Func<object> Condition()
        {
            SkipNL();
            Expect("(");
            SkipNL();
            var p = Pipeline();
            SkipNL();
            Expect(")");
            return () => Single(p(new List<object>()));
        }

        private List<Action<List<object>>> Block()
        {
            SkipNL();
            Expect("{");
            var body = Statements();
            Expect("}");
            return body;
        }

        private Func<List<object>, List<object>> Pipeline()
        {
            var elements = new List<Func<List<object>, List<object>>> { Element() };
            while (IsP("|"))
            {
                _p++;
                SkipNL();
                elements.Add(Element());
            }
            return input =>
            {
                foreach (var e in elements)
                    input = e(input);
                return input;
            };
        }

        private Func<List<object>, List<object>> Element()
        {
            if (Peek.K == K.Word && !_filter)
            {
                string name = Next().S;
                var args = new List<(string Name, Func<object> Value)>();
                while (!AtEndOfCommand)
                {
                    if (Peek.K == K.Param)
                    {
                        string param = Next().S;
                        if (param.EndsWith(":"))
                            args.Add((param.TrimEnd(':'), Argument()));
                        else if (AtEndOfCommand || Peek.K == K.Param)
                            args.Add((param, () => true));
                        else
                            args.Add((param, Argument()));
                    }
                    else
                    {
                        args.Add((null, Argument()));
                    }
                }
                return input => RunCommand(name, args.Select(a => (a.Name, a.Value())).ToList(), input);
            }
            var expr = Expr();
            return input => Flatten(expr());
        }

        private Func<object> Argument() => Postfix();

        private static readonly string[][] Levels =
        {
            new[] { "or" },
            new[] { "and" },
            new[] { "eq", "ne", "gt", "ge", "lt", "le" }
        };

        private Func<object> Expr() => Binary(0);

        private Func<object> Binary(int level)
        {
            if (level == Levels.Length)
                return Postfix();
            var left = Binary(level + 1);
            while (Peek.K == K.Param && Levels[level].Contains(Peek.S.ToLowerInvariant()))
            {
                string op = Next().S.ToLowerInvariant();
                SkipNL();
                var right = Binary(level + 1);
                var l = left;
                left = op == "and" ? () => IsTrue(l()) && IsTrue(right())
                    : op == "or" ? () => IsTrue(l()) || IsTrue(right())
                    : (Func<object>)(() => Compare(op, l(), right()));
            }
            return left;
        }


        private Func<object> Postfix()
        {
            var value = Primary();
            while (IsP("."))
            {
                _p++;
                if (Peek.K != K.Word)
                    throw Unexpected();
                string member = Next().S;
                var target = value;
                if (IsP("("))
                {
                    _p++;
                    var args = new List<Func<object>>();
                    while (!IsP(")"))
                    {
                        args.Add(Expr());
                        if (IsP(","))
                            _p++;
                        else if (!IsP(")"))
                            throw Unexpected();
                    }
                    _p++;
                    value = () => Call(target(), member, args.Select(a => a()).ToArray());
                }
                else
                {
                    value = () => Member(target(), member);
                }
            }
            return value;
        }

        private Func<object> Primary()
        {
            var t = Peek;
            switch (t.K)
            {
                case K.Str:
                    _p++;
                    return (bool)t.V ? () => Regex.Replace(t.S, @"\$(\w+)", m => Text(Variable(m.Groups[1].Value))) : (Func<object>)(() => t.S);
                case K.Num:
                    _p++;
                    return () => t.V;
                case K.Var:
                    _p++;
                    return () => Variable(t.S);
                case K.Word:
                    _p++;
                    return _filter ? () => Member(_current, t.S) : (Func<object>)(() => t.S);
            }
            if (IsP("("))
            {
                _p++;
                SkipNL();
                var p = Pipeline();
                SkipNL();
                Expect(")");
                return () => Single(p(new List<object>()));
            }
            if (IsP("{"))
            {
                int depth = 0, start = t.Pos + 1;
                do
                {
                    if (Peek.K == K.End)
                        throw new ParseException("Missing closing '}' in statement block.");
                    depth += IsP("{") ? 1 : IsP("}") ? -1 : 0;
                    _p++;
                }
                while (depth > 0);
                var block = new ScriptBlockText(_text.Substring(start, _t[_p - 1].Pos - start));
                return () => block;
            }
            throw Unexpected();
        }

        // ---- values ----

        private object Variable(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "true": return true;
                case "false": return false;
                case "null": return null;
            }
            return _vars.TryGetValue(name, out var v) ? v : null;
        }

        private static object Base(object o) => o is PSObject p && p.Members == null ? p.BaseObject : o;

        internal static object Single(List<object> items) => items.Count == 0 ? null : items.Count == 1 ? items[0] : items.ToArray();

        private static List<object> Flatten(object value)
        {
            value = Base(value);
            if (value == null)
                return new List<object>();
            if (value is IList list && !(value is string))
                return list.Cast<object>().ToList();
            return new List<object> { value };
        }

        internal static bool IsTrue(object o)
        {
            o = Base(o);
            switch (o)
            {
                case null: return false;
                case bool b: return b;
                case string s: return s.Length > 0;
                case IList l: return l.Count > 1 || (l.Count == 1 && IsTrue(l[0]));
                case IConvertible c when !(o is DateTime) && !(o is char): return c.ToDouble(CultureInfo.InvariantCulture) != 0;
            }
            return true;
        }

        internal static string Text(object o)
        {
            o = Base(o);
            if (o is IList l && !(o is string))
                return string.Join(" ", l.Cast<object>().Select(Text));
            return Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
        }

        private static object Member(object o, string name)
        {
            if (o is PSObject ps)
            {
                if (ps.Members == null)
                    return Member(ps.BaseObject, name);
                var m = ps.Members.FirstOrDefault(k => k.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (m.Key != null)
                    return m.Value;
            }
            else if (o != null)
            {
                var prop = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null && prop.GetIndexParameters().Length == 0)
                    return prop.GetValue(o);
            }
            if (name.Equals("Count", StringComparison.OrdinalIgnoreCase) || name.Equals("Length", StringComparison.OrdinalIgnoreCase))
                return o == null ? 0 : o is ICollection c ? c.Count : 1;
            return null;
        }

        private static object Call(object o, string name, object[] args)
        {
            o = Base(o);
            if (o == null)
                throw new RuntimeException("You cannot call a method on a null-valued expression.");
            var method = o.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length)
                ?? throw new RuntimeException($"Method invocation failed because [{o.GetType().FullName}] does not contain a method named '{name}'.");
            var ps = method.GetParameters();
            return method.Invoke(o, args.Select((a, i) => Convert.ChangeType(Base(a), ps[i].ParameterType, CultureInfo.InvariantCulture)).ToArray());
        }

        private static object Compare(string op, object a, object b)
        {
            a = Base(a);
            b = Base(b);
            int c;
            if (a is DateTime d)
                c = d.CompareTo(Convert.ToDateTime(b, CultureInfo.InvariantCulture));
            else if (a is bool x)
                c = x.CompareTo(IsTrue(b));
            else if (a != null && !(a is string) && a is IConvertible && b != null && double.TryParse(Text(b), NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                c = Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(n);
            else
                c = string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "eq": return c == 0;
                case "ne": return c != 0;
                case "gt": return c > 0;
                case "ge": return c >= 0;
                case "lt": return c < 0;
                default: return c <= 0;
            }
        }

        /// <summary>Out-String: custom objects as a table (up to four properties) or a list, other values as text.</summary>
        private static string Format(List<object> items)
        {
            var sb = new StringBuilder();
            string nl = "\r\n";
            foreach (var o in items)
            {
                if (!(o is PSObject p) || p.Members == null)
                {
                    sb.Append(Text(o)).Append(nl);
                    continue;
                }
                if (p.Members.Count > 4)
                {
                    int w = p.Members.Max(m => m.Key.Length);
                    sb.Append(nl);
                    foreach (var m in p.Members)
                        sb.Append(m.Key.PadRight(w)).Append(" : ").Append(Text(m.Value)).Append(nl);
                    sb.Append(nl);
                    continue;
                }
                var widths = p.Members.Select(m => Math.Max(m.Key.Length, Text(m.Value).Length)).ToList();
                sb.Append(nl)
                    .Append(string.Join(" ", p.Members.Select((m, i) => m.Key.PadRight(widths[i]))).TrimEnd()).Append(nl)
                    .Append(string.Join(" ", p.Members.Select((m, i) => new string('-', m.Key.Length).PadRight(widths[i]))).TrimEnd()).Append(nl)
                    .Append(string.Join(" ", p.Members.Select((m, i) => Text(m.Value).PadRight(widths[i]))).TrimEnd()).Append(nl)
                    .Append(nl).Append(nl);
            }
            return sb.ToString();
        }
    }
}
