/*
 * Triggers a delta sync on the local Azure AD Connect server through PowerShell and reports the
 * outcome. RunADSync first checks that the miiserver process is running, then calls
 * ForcePasswordSync. ForcePasswordSync reads the install folder from the 64-bit registry, falling
 * back to a fixed default. It imports the ADSync module into a fresh runspace, runs
 * Start-ADSyncSyncCycle piped to Out-String, and returns the text. RunADSync treats output without
 * "success" as failure and turns an exception mentioning "is busy" into a friendly message.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

using Microsoft.Win32;

namespace Core.ADConnectHelper
{
    public class ADConnectHelper : IDisposable
    {
        private const string AD_CONNECT_PROCESS = "miiserver";
        private const string SYNC_COMMAND = "Start-ADSyncSyncCycle -PolicyType Delta";
        private const string DEFAULT_ADCONNECT_PATH = @"C:\Program Files\Microsoft Azure AD Sync\";
        private bool disposedValue = false;

        public string ForcePasswordSync()
        {
            StringBuilder outputBuffer = new StringBuilder();

            string path;
            try
            {
                string path_from_registry = GetADConnectPath();
                // An empty string, which GetADConnectPath returns when the key is absent, also
                // falls back to the default folder.
                path = path_from_registry == "" ? DEFAULT_ADCONNECT_PATH : path_from_registry;
            }
            catch (Exception)
            {
                // Any registry failure lands here, including a key whose Location value is
                // missing, since ToString is then called on null.
                path = DEFAULT_ADCONNECT_PATH;
                Console.WriteLine("Cannot get AD Connect path from registry, using default one");
            }

            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ImportPSModule(new string[] { path + @"\Bin\ADSync\ADSync.psd1" });

            using (Runspace rs = RunspaceFactory.CreateRunspace(iss))
            {
                rs.Open();

                using (Pipeline pipeline = rs.CreatePipeline())
                {
                    pipeline.Commands.AddScript(SYNC_COMMAND);
                    // Out-String collapses the cmdlet's result objects into formatted text, so
                    // RunADSync can search the output as a plain string.
                    pipeline.Commands.Add("Out-String");

                    Collection<PSObject> resultObjects = pipeline.Invoke();
                    for (int i = 0; i < resultObjects.Count; i++)
                    {
                        if (resultObjects[i] != null)
                        {
                            outputBuffer.AppendLine(resultObjects[i].ToString());
                        }
                    }
                }
            }

            return outputBuffer.ToString();
        }

        public bool IsADConnectRunning(string serverName = "")
        {
            try
            {
                // With no server name the local machine is queried. Any error, such as an
                // unreachable remote host, is reported as not running instead of being thrown.
                return (string.IsNullOrEmpty(serverName)
                    ? Process.GetProcessesByName(AD_CONNECT_PROCESS)
                    : Process.GetProcessesByName(AD_CONNECT_PROCESS, serverName)).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public ADConnectTaskStatus RunADSync()
        {
            var status = new ADConnectTaskStatus()
            {
                Success = true,
                ErrorMessage = ""
            };

            try
            {
                // When the process is not running, no sync is attempted and the status keeps
                // Success true with an empty message.
                if (this.IsADConnectRunning(""))
                {
                    string result = this.ForcePasswordSync();
                    // This is a case-insensitive substring test, so output containing "Result :
                    // Success" counts as success.
                    if (!result.ToLower().Contains("success"))
                    {
                        status.ErrorMessage = result;
                        status.Success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // A message containing "is busy" is taken to mean a sync cycle is already in
                // progress.
                status.ErrorMessage = ex.Message.ToLower().Contains("is busy") ? "Sync is running right now" : ex.Message;
                status.Success = false;
            }

            return status;
        }

        private string GetADConnectPath()
        {
            string result = string.Empty;

            // The Registry64 view reads the 64-bit hive even when this process runs as 32-bit.
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\Microsoft\AD Sync"))
                {
                    if (key != null)
                    {
                        result = key.GetValue("Location").ToString();
                        key.Close();
                    }
                }
            }

            return result;
        }

        #region IDisposable Support

        /// <summary>
        /// Only the flag is set, because each runspace and pipeline is already disposed inside
        /// ForcePasswordSync.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        #endregion
    }

    public class ADConnectTaskStatus
    {
        public string ErrorMessage { get; set; }
        public bool Success { get; set; }
    }
}
