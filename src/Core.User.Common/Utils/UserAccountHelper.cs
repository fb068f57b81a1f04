using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Microsoft.Win32.TaskScheduler;

namespace Core.User.Common.Utils
{
    /// <summary>
    /// Acts on the sessions and profiles of the users logged on to this machine. The agent runs as
    /// a service, so work inside a user's session is done by a one-off scheduled task that runs
    /// with that user's interactive token and is deleted once started.
    /// </summary>
    public class UserAccountHelper
    {
        private const string LockTaskName = "Telmevo Lock Workstation";
        private const string LogOffTaskName = "Telmevo Log Off";
        private const string TrayAppTaskName = "Telmevo Elevate App";
        private const string TrayAppExeName = "Telmevo.ElevateApp.exe";
        private const int ProfileUnloadWaitSeconds = 30;

        /// <summary>
        /// Locks every session of the user. Returns false when the user has no session or the
        /// lock could not be started.
        /// </summary>
        public bool LockComputer(string samAccountName)
        {
            try
            {
                var sessions = GetUserSessions(samAccountName);
                foreach (var session in sessions)
                {
                    RunInSession(session, LockTaskName, "rundll32.exe", "user32.dll,LockWorkStation", null);
                }
                return sessions.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Logs off every session of the user; a user with no session is left as is.
        /// </summary>
        public void LogOffUser(string samAccountName)
        {
            foreach (var session in GetUserSessions(samAccountName))
            {
                RunInSession(session, LogOffTaskName, "shutdown.exe", "/l", null);
            }
        }

        /// <summary>
        /// Deletes the profile of the SID, folder and registry entry both. A profile stays loaded
        /// for a while after its user logs off, and a loaded profile cannot be deleted, so this
        /// waits up to ProfileUnloadWaitSeconds for it to unload. No profile, nothing to do.
        /// </summary>
        public void DeleteProfile(string sid)
        {
            string query = $"SELECT * FROM Win32_UserProfile WHERE SID = '{sid}'";
            for (int waited = 0; ; waited++)
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    ManagementObject profile = null;
                    foreach (ManagementObject found in searcher.Get())
                    {
                        profile = found;
                    }

                    if (profile == null)
                    {
                        return;
                    }
                    if (!(bool)profile.GetPropertyValue("Loaded") || waited >= ProfileUnloadWaitSeconds)
                    {
                        profile.Delete();
                        return;
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Starts the tray app in the session of every logged-on user. The caller has also set the
        /// app to start at logon, so a launch that fails here only waits for the next logon and
        /// does not fail the caller.
        /// </summary>
        public void LaunchTrayAppForLoggedInUsers()
        {
            try
            {
                Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper();
                string installPath = registryHelper.GetRegValue("InstallPath");
                string trayAppPath = Path.Combine(installPath, TrayAppExeName);

                foreach (var session in GetSessions())
                {
                    try
                    {
                        RunInSession(session, TrayAppTaskName, trayAppPath, null, installPath);
                    }
                    catch (Exception)
                    {
                        // The other users still get the app.
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private List<(uint SessionId, string UserName, string Domain)> GetUserSessions(string samAccountName)
        {
            return GetSessions().Where(session => string.Equals(session.UserName, samAccountName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Each interactive session runs one shell, explorer.exe, owned by the logged-on user. A
        /// session with more than one shell process is listed once.
        /// </summary>
        private List<(uint SessionId, string UserName, string Domain)> GetSessions()
        {
            var sessions = new List<(uint SessionId, string UserName, string Domain)>();
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE Name = 'explorer.exe'"))
            {
                foreach (ManagementObject process in searcher.Get())
                {
                    uint sessionId = Convert.ToUInt32(process.GetPropertyValue("SessionId"));
                    object[] owner = new object[2];
                    process.InvokeMethod("GetOwner", owner);
                    if (owner[0] != null && !sessions.Any(session => session.SessionId == sessionId))
                    {
                        sessions.Add((sessionId, owner[0].ToString(), owner[1]?.ToString()));
                    }
                }
            }
            return sessions;
        }

        /// <summary>
        /// An interactive-token task runs in the session of its user. The session id in the task
        /// name keeps concurrent calls for different sessions apart.
        /// </summary>
        private void RunInSession((uint SessionId, string UserName, string Domain) session, string taskName, string path, string arguments, string workingDirectory)
        {
            string name = $"{taskName} {session.SessionId}";
            using (TaskService taskService = new TaskService())
            {
                TaskDefinition taskDefinition = taskService.NewTask();
                taskDefinition.Settings.DisallowStartIfOnBatteries = false;
                taskDefinition.Settings.StopIfGoingOnBatteries = false;
                taskDefinition.Actions.Add(new ExecAction(path, arguments, workingDirectory));

                Task task = taskService.RootFolder.RegisterTaskDefinition(name, taskDefinition, TaskCreation.CreateOrUpdate, $"{session.Domain}\\{session.UserName}", null, TaskLogonType.InteractiveToken, null);
                task.Run();
                taskService.RootFolder.DeleteTask(name, false);
            }
        }
    }
}
