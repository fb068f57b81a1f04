// Stand-in for Microsoft.Win32.TaskScheduler (the TaskScheduler package drives Windows' COM service): tasks kept in the host model; Run starts the action's program.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using WindowsHost;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType
    {
        None = 0,
        Password = 1,
        S4U = 2,
        InteractiveToken = 3,
        Group = 4,
        ServiceAccount = 5,
        InteractiveTokenOrPassword = 6
    }

    public enum TaskRunLevel
    {
        LUA = 0,
        Highest = 1
    }

    [Flags]
    public enum TaskCreation
    {
        Create = 2,
        Update = 4,
        CreateOrUpdate = 6,
        Disable = 8,
        DontAddPrincipalAce = 0x10,
        IgnoreRegistrationTriggers = 0x20
    }

    public class TaskRegistrationInfo
    {
        public string Author { get; set; }
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; } = TaskLogonType.InteractiveToken;
        public TaskRunLevel RunLevel { get; set; }
        [JsonIgnore]
        public string Account => UserId;
    }

    public class TaskSettings
    {
        public bool AllowDemandStart { get; set; } = true;
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StartWhenAvailable { get; set; }
        public bool StopIfGoingOnBatteries { get; set; } = true;
    }

    public class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; } = DateTime.Now;
        public RepetitionPattern Repetition { get; set; } = new RepetitionPattern();
    }

    public class TimeTrigger : Trigger
    {
        public TimeTrigger() { }
        public TimeTrigger(DateTime startBoundary) { StartBoundary = startBoundary; }
    }

    public class BootTrigger : Trigger
    {
        public TimeSpan Delay { get; set; }
    }

    public abstract class Action
    {
    }

    public class ExecAction : Action
    {
        public ExecAction() { }

        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public class TriggerCollection : List<Trigger> { }

    public class ActionCollection : List<Action> { }

    public class TaskDefinition
    {
        public TaskRegistrationInfo RegistrationInfo { get; set; } = new TaskRegistrationInfo();
        public TaskPrincipal Principal { get; set; } = new TaskPrincipal();
        public TaskSettings Settings { get; set; } = new TaskSettings();
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public TriggerCollection Triggers { get; set; } = new TriggerCollection();
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public ActionCollection Actions { get; set; } = new ActionCollection();

        internal TaskDefinition Clone() => JsonConvert.DeserializeObject<TaskDefinition>(JsonConvert.SerializeObject(this));
    }

    public class TaskService : IDisposable
    {
        public static TaskService Instance { get; } = new TaskService();

        /// <summary>Task Scheduler 2.0 as on Windows 10 / Server 2016 and later.</summary>
        public Version HighestSupportedVersion => new Version(1, 6);

        public TaskFolder RootFolder => new TaskFolder("\\");

        public TaskDefinition NewTask() => new TaskDefinition();

        public TaskFolder GetFolder(string folderName)
        {
            string path = "\\" + (folderName ?? "").Trim('\\');
            lock (HostModel.Sync)
                if (path != "\\" && !HostModel.Current.ScheduledTasks.Any(t => t.Folder.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    return null;
            return new TaskFolder(path);
        }

        public IEnumerable<Task> AllTasks
        {
            get
            {
                lock (HostModel.Sync)
                    return HostModel.Current.ScheduledTasks.Select(t => new Task(t.Folder, t.Name)).ToList();
            }
        }

        public void Dispose() { }
    }

    public class TaskFolder
    {
        internal TaskFolder(string path) { Path = path; }

        public string Path { get; }

        public override string ToString() => Path;

        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId,
            string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
        {
            if (logonType == TaskLogonType.Password && !HostModel.Current.CheckLogon(userId, password, 4))
                throw new UnauthorizedAccessException("The user name or password is incorrect. (Exception from HRESULT: 0x8007052E)");
            HostModel.Update(h =>
            {
                if (logonType == TaskLogonType.InteractiveToken && userId != null && h.ResolveAccount(userId) == null)
                    throw new ArgumentException("No mapping between account names and security IDs was done. (Exception from HRESULT: 0x80070534)");
                var entry = h.ScheduledTasks.FirstOrDefault(t => t.Folder.Equals(Path, StringComparison.OrdinalIgnoreCase) && t.Name.Equals(path, StringComparison.OrdinalIgnoreCase));
                if (entry != null && (createType & TaskCreation.Update) == 0)
                    throw new System.Runtime.InteropServices.COMException("Cannot create a file when that file already exists. (Exception from HRESULT: 0x800700B7)", unchecked((int)0x800700B7));
                if (entry == null && (createType & TaskCreation.Create) == 0)
                    throw new System.IO.FileNotFoundException("The system cannot find the file specified. (Exception from HRESULT: 0x80070002)");
                var def = definition.Clone();
                if (userId != null)
                    def.Principal.UserId = userId;
                def.Principal.LogonType = logonType;
                if (entry == null)
                    h.ScheduledTasks.Add(entry = new TaskEntry { Folder = Path, Name = path });
                entry.Definition = def;
                entry.Password = logonType == TaskLogonType.Password ? password : null;
            });
            return new Task(Path, path);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            HostModel.Update(h =>
            {
                int n = h.ScheduledTasks.RemoveAll(t => t.Folder.Equals(Path, StringComparison.OrdinalIgnoreCase) && t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (n == 0 && exceptionOnNotExists)
                    throw new System.IO.FileNotFoundException("The system cannot find the file specified. (Exception from HRESULT: 0x80070002)");
            });
        }
    }

    public class Task
    {
        private readonly string _folder;

        internal Task(string folder, string name)
        {
            _folder = folder;
            Name = name;
        }

        public string Name { get; }

        public TaskFolder Folder => new TaskFolder(_folder);

        public TaskDefinition Definition
        {
            get
            {
                lock (HostModel.Sync)
                    return Find(HostModel.Current).Definition.Clone();
            }
        }

        private TaskEntry Find(HostModel h) => h.ScheduledTasks.FirstOrDefault(t => t.Folder.Equals(_folder, StringComparison.OrdinalIgnoreCase) && t.Name.Equals(Name, StringComparison.OrdinalIgnoreCase))
            ?? throw new System.IO.FileNotFoundException("The system cannot find the file specified. (Exception from HRESULT: 0x80070002)");

        /// <summary>Runs the exec actions: in the principal's sessions for an interactive token, else as a new process.</summary>
        public void Run(params string[] parameters)
        {
            HostModel.Update(h =>
            {
                var def = Find(h).Definition;
                foreach (var action in def.Actions.OfType<ExecAction>())
                {
                    if (def.Principal.LogonType == TaskLogonType.InteractiveToken)
                        foreach (var session in h.SessionsOf(def.Principal.UserId ?? ""))
                            h.RunInSession(session, action.Path, action.Arguments, action.WorkingDirectory);
                    else
                        HostModel.StartProgram(action.Path, action.Arguments, action.WorkingDirectory);
                }
            });
        }
    }
}
