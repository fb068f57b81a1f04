// Stand-in for System.Management.Automation (no net48 PowerShell runtime is served): runspaces, pipelines and PowerShell over the script engine in Engine.cs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class ParseException : RuntimeException
    {
        public ParseException(string message) : base(message) { }
    }

    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception) { Exception = exception; }

        public Exception Exception { get; }

        public override string ToString() => Exception.Message;
    }

    public class PSObject
    {
        internal readonly List<KeyValuePair<string, object>> Members;

        public PSObject(object obj) { BaseObject = obj; }

        internal PSObject(string typeName, params (string, object)[] properties)
        {
            BaseObject = typeName;
            Members = properties.Select(p => new KeyValuePair<string, object>(p.Item1, p.Item2)).ToList();
        }

        public object BaseObject { get; }

        internal static PSObject AsPSObject(object o) => o as PSObject ?? new PSObject(o);

        public override string ToString() => Members == null
            ? Convert.ToString(BaseObject)
            : "@{" + string.Join("; ", Members.Select(m => m.Key + "=" + Engine.Text(m.Value))) + "}";
    }

    public class PSDataCollection<T> : Collection<T> { }

    public class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public class PowerShell : IDisposable
    {
        private readonly List<Command> _commands = new List<Command>();

        private PowerShell() { }

        public static PowerShell Create() => new PowerShell();

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public bool HadErrors => Streams.Error.Count > 0;

        public PowerShell AddScript(string script)
        {
            _commands.Add(new Command(script, true));
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var engine = new Engine();
            var result = engine.Run(_commands);
            foreach (var e in engine.Errors)
                Streams.Error.Add(e);
            return result;
        }

        public void Dispose() { }
    }

    namespace Language
    {
        public static class CodeGeneration
        {
            /// <summary>Doubles every single quote (PowerShell also treats the typographic ones as quotes).</summary>
            public static string EscapeSingleQuotedStringContent(string value)
            {
                var sb = new Text.StringBuilder();
                foreach (char c in value)
                {
                    if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                        sb.Append(c);
                    sb.Append(c);
                }
                return sb.ToString();
            }
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class InitialSessionState
    {
        internal readonly List<string> Modules = new List<string>();

        public static InitialSessionState CreateDefault() => new InitialSessionState();

        public void ImportPSModule(string[] name) => Modules.AddRange(name);
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace(InitialSessionState.CreateDefault());

        public static Runspace CreateRunspace(InitialSessionState initialSessionState) => new Runspace(initialSessionState);
    }

    public class Runspace : IDisposable
    {
        internal readonly InitialSessionState State;
        internal bool Opened;

        internal Runspace(InitialSessionState state) { State = state; }

        public void Open() => Opened = true;

        public void Close() => Opened = false;

        public Pipeline CreatePipeline() => new Pipeline(this);

        public void Dispose() => Close();
    }

    public class CommandParameter
    {
        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value) => Add(new CommandParameter(name, value));
    }

    public class Command
    {
        public Command(string command) : this(command, false) { }

        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }
        public bool IsScript { get; }
        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public class CommandCollection : Collection<Command>
    {
        public void Add(string command) => Add(new Command(command));

        public void AddScript(string scriptContents) => Add(new Command(scriptContents, true));
    }

    public class PipelineReader<T>
    {
        private readonly List<T> _items;

        internal PipelineReader(List<T> items) { _items = items; }

        public Collection<T> ReadToEnd()
        {
            var all = new Collection<T>(_items.ToList());
            _items.Clear();
            return all;
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace _runspace;
        private readonly List<object> _errors = new List<object>();

        internal Pipeline(Runspace runspace)
        {
            _runspace = runspace;
            Error = new PipelineReader<object>(_errors);
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        public PipelineReader<object> Error { get; }

        public bool HadErrors { get; private set; }

        public Collection<PSObject> Invoke()
        {
            if (!_runspace.Opened)
                throw new InvalidOperationException("The runspace is not opened.");
            var engine = new Engine(_runspace.State.Modules);
            var result = engine.Run(Commands);
            _errors.AddRange(engine.Errors);
            HadErrors = engine.Errors.Count > 0;
            return result;
        }

        public void Dispose() { }
    }
}
