// Stand-in: this machine's part of the Windows host model (services, scheduled tasks, sessions, profiles, Security log, AD Connect).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;

namespace WindowsHost
{
    public class ServiceEntry
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string StartName { get; set; }
        public string Password { get; set; }
        public bool Running { get; set; }
        /// <summary>Name of the OS process kept alive while the service runs (e.g. miiserver for ADSync), or null.</summary>
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        /// <summary>The service's start and stop triggers as sc.exe triggerinfo sets them (e.g. start/networkon).</summary>
        public List<string> Triggers { get; set; } = new List<string>();
    }

    public class ProcessEntry
    {
        public string Name { get; set; }
        public uint ProcessId { get; set; }
        public string CommandLine { get; set; }
    }

    public class SessionEntry
    {
        public uint Id { get; set; }
        private string _domain;
        public string UserName { get; set; }
        /// <summary>"." (or none) in the seed means this machine.</summary>
        public string Domain { get => _domain == null || _domain == "." ? Environment.MachineName : _domain; set => _domain = value; }
        public string Sid { get; set; }
        public bool Locked { get; set; }
        public List<ProcessEntry> Processes { get; set; } = new List<ProcessEntry>();
    }

    public class ProfileEntry
    {
        /// <summary>The owner as "DOMAIN\name" when the seed gives no SID.</summary>
        public string User { get; set; }
        public string Sid { get; set; }
        public string LocalPath { get; set; }
    }

    public class TaskEntry
    {
        public string Folder { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public TaskDefinition Definition { get; set; }
    }

    public class SecurityRecord
    {
        public long RecordId { get; set; }
        public int EventId { get; set; }
        public DateTime TimeCreated { get; set; }
        public string TargetSid { get; set; }
        public string TargetUserName { get; set; }
        public string TargetDomainName { get; set; }
        /// <summary>A logon's (4624) type: 2 interactive, 3 network, 4 batch, 5 service, 10 remote interactive, 11 cached interactive.</summary>
        public int LogonType { get; set; }
    }

    public class AdSyncEntry
    {
        public int CycleSeconds { get; set; } = 20;
        public DateTime? LastCycleStart { get; set; }
        public int Cycles { get; set; }
    }

    public class OptionalFeature
    {
        public string Name { get; set; }
        public List<string> EnabledScopes { get; set; } = new List<string>();
    }

    public partial class HostModel
    {
        public string OsCaption { get; set; }
        public List<ServiceEntry> Services { get; set; } = new List<ServiceEntry>();
        public List<TaskEntry> ScheduledTasks { get; set; } = new List<TaskEntry>();
        public List<SessionEntry> Sessions { get; set; } = new List<SessionEntry>();
        public List<ProfileEntry> Profiles { get; set; } = new List<ProfileEntry>();
        public List<SecurityRecord> SecurityLog { get; set; } = new List<SecurityRecord>();
        public AdSyncEntry AdSync { get; set; } = new AdSyncEntry();
        public List<OptionalFeature> OptionalFeatures { get; set; } = new List<OptionalFeature>();
        public List<DateTime> KdsRootKeys { get; set; } = new List<DateTime>();
        public List<string> InstalledServiceAccounts { get; set; } = new List<string>();

        /// <summary>Win32_ComputerSystem.DomainRole: 0/2 standalone workstation/server, 1/3 member, 5 primary domain controller.</summary>
        [JsonIgnore]
        public int DomainRole => Domain.Joined && Eq(Domain.DcName, MachineName) ? 5
            : (Domain.Joined ? 1 : 0) + ((OsCaption ?? "").Contains("Server") ? 2 : 0);

        partial void RaiseSecurityEvent(int eventId, string targetSid, string targetUserName, string targetDomainName, int logonType)
        {
            Update(m =>
            {
                m.SecurityLog.Add(new SecurityRecord
                {
                    RecordId = m.SecurityLog.Count == 0 ? 1 : m.SecurityLog.Max(r => r.RecordId) + 1,
                    EventId = eventId,
                    TimeCreated = DateTime.Now,
                    TargetSid = targetSid,
                    TargetUserName = targetUserName,
                    TargetDomainName = targetDomainName,
                    LogonType = logonType
                });
                if (m.SecurityLog.Count > 1000)
                    m.SecurityLog.RemoveAt(0);
            });
            System.Diagnostics.Eventing.Reader.EventLogWatcher.NotifyAll();
        }

        /// <summary>A service (logon type 5) or task (4) logon: built-in service accounts need no password, an installed managed service account gets its own.</summary>
        internal bool CheckLogon(string account, string password, int logonType)
        {
            if (string.IsNullOrEmpty(account) || Eq(account, "LocalSystem") || Eq(account, "SYSTEM")
                || account.StartsWith("NT AUTHORITY\\", StringComparison.OrdinalIgnoreCase) || account.StartsWith("NT SERVICE\\", StringComparison.OrdinalIgnoreCase))
                return true;
            if (account.EndsWith("$"))
                return InstalledServiceAccounts.Contains(account.Split('\\').Last().TrimEnd('$'), StringComparer.OrdinalIgnoreCase);
            return Logon(account, password, logonType);
        }

        internal string SidOf(SessionEntry s) => s.Sid ?? ResolveAccount(s.Domain + "\\" + s.UserName)?.Sid;

        internal string SidOf(ProfileEntry p) => p.Sid ?? ResolveAccount(p.User)?.Sid;

        /// <summary>Sessions of a user given as "name", "DOMAIN\name" or "name@domain".</summary>
        internal List<SessionEntry> SessionsOf(string user)
        {
            var a = ResolveAccount(user);
            return Sessions.Where(s => a != null && Eq(SidOf(s), a.Sid)).ToList();
        }

        /// <summary>Runs a program in a session as the desktop would: lock, log off, or a new process of that session.</summary>
        internal void RunInSession(SessionEntry session, string path, string arguments, string workingDirectory)
        {
            string exe = ExeName(path);
            string args = arguments ?? "";
            if (exe == "rundll32.exe" && args.Replace(" ", "").Equals("user32.dll,LockWorkStation", StringComparison.OrdinalIgnoreCase))
                session.Locked = true;
            else if (exe == "shutdown.exe" && args.Split(' ').Any(t => Eq(t, "/l")))
                Sessions.Remove(session);
            else
                session.Processes.Add(new ProcessEntry { Name = exe, ProcessId = (uint)StartProgram(path, arguments, workingDirectory), CommandLine = (path + " " + args).Trim() });
        }

        internal static string ExeName(string path) => path.Replace('\\', '/').Split('/').Last().ToLowerInvariant();

        /// <summary>Starts a program as the OS does (Mono runs a managed exe) and returns its id.</summary>
        internal static int StartProgram(string path, string arguments, string workingDirectory)
        {
            var psi = new ProcessStartInfo(path, arguments ?? "") { UseShellExecute = false };
            if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
                psi.WorkingDirectory = workingDirectory;
            using (var p = Process.Start(psi))
                return p.Id;
        }

        // ---- the domain side of the PowerShell cmdlets ----

        internal bool IsDomainController(string server)
        {
            var name = server.Split('.')[0];
            return Eq(name, Domain.DcName) || ((FindSam(name + "$")?.I("userAccountControl") ?? 0) & 0x2000) != 0;
        }

        internal bool MayUseServiceAccount(DirObject msa, string machine)
        {
            var computer = FindSam(machine + "$");
            if (!Domain.Joined || computer == null)
                return false;
            if (msa.Is("msDS-GroupManagedServiceAccount"))
                return Get(msa, "PrincipalsAllowedToRetrieveManagedPassword").Cast<string>()
                    .Any(dn => Eq(dn, computer.Dn) || AuthorizationGroups(computer).Any(g => Eq(g.Dn, dn)));
            return Get(computer, "msDS-HostServiceAccount").Cast<string>().Any(dn => Eq(dn, msa.Dn));
        }
    }
}
