/*
 * Creates or removes a managed service account for the local machine in Active Directory by
 * running PowerShell script text in a runspace loaded with the ActiveDirectory and Kds modules.
 * Each public method builds its own runspace and pipeline, adds script lines whose arguments pass
 * through Quote, and invokes them together once.
 */
using System;
using System.Diagnostics;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;

namespace Core.MSAHelper
{
    public class MSAHelper
    {
        public string MSAName { get; set; }
        /// <summary>
        /// Set only in the constructor; on the newer-system path it is appended after a dot to
        /// MSAName to form the account's DNS host name.
        /// </summary>
        public string DomainName { get; }

        public MSAHelper(string msaName, string domainName)
        {
            MSAName = msaName;
            DomainName = domainName;
        }

        /// <summary>
        /// Escapes embedded single quotes and wraps the value in single quotes, so a'b becomes
        /// 'a''b' and reaches the script as one literal argument rather than script text; null
        /// becomes ''.
        /// </summary>
        private static string Quote(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }

        public void CreateAndInstallMSA()
        {
            string deviceName = Environment.MachineName;

            // create default session state for runspace
            InitialSessionState state = InitialSessionState.CreateDefault();
            state.ImportPSModule(new[] { "ActiveDirectory", "Kds" });

            using (Runspace runspace = RunspaceFactory.CreateRunspace(state))
            {
                // open the runspace
                runspace.Open();

                // create pipeline and feed it the script text
                using (Pipeline pipeline = runspace.CreatePipeline())
                {
                    // Perform windows version check
                    if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 2)
                    {
                        // Versions 6.0 and 6.1 take this branch: create the account, link it to
                        // this computer, then install it, with each later command relying on the
                        // account the first one made.
                        pipeline.Commands.AddScript("New-ADServiceAccount -Name " + Quote(MSAName) + " -DisplayName \"Telmevo Service\""
                                                +" -Description "
                                                + Quote("Used for Telmevo Service on " + deviceName) + " -Enabled $true;");
                        pipeline.Commands.AddScript("Add-ADComputerServiceAccount -Identity " + Quote(deviceName) + " -ServiceAccount " + Quote(MSAName) + ";");

                        pipeline.Commands.AddScript("Install-ADServiceAccount -Identity " + Quote(MSAName) + ";");
                    }
                    else
                    {
                        // Backdates the KDS root key by ten hours so it is already in effect when
                        // the next command creates the group-managed account.
                        pipeline.Commands.AddScript("Add-KdsRootKey -EffectiveTime ((get-date).addhours(-10));");
                        // The trailing $ on the machine name names this computer's own account as
                        // the principal allowed to fetch the password.
                        pipeline.Commands.AddScript("New-ADServiceAccount " +
                                                        $"{Quote(MSAName)} -DNSHostName {Quote(MSAName + "." + DomainName)} "
                                                        +
                                                        "–PrincipalsAllowedToRetrieveManagedPassword " +
                                                        $"{Quote(deviceName + "$")} -Description " + Quote("Used for Telmevo Service on " + deviceName) + ";"
                        );

                        pipeline.Commands.AddScript("Install-ADServiceAccount " + Quote(MSAName) + ";");
                    }

                    // Invoke does not stop for non-terminating errors, so they are read from the
                    // Error reader and joined one per line into the exception, which also skips
                    // the sc.exe step below.
                    pipeline.Invoke();
                    if (pipeline.HadErrors)
                    {
                        throw new InvalidOperationException(string.Join(Environment.NewLine, pipeline.Error.ReadToEnd()));
                    }

                    // Determine OS version: 0x602 = Win8, 0x603 = Win 8.1, 0xA00 = Win10
                    if (Environment.OSVersion.Version.Major > 6
                        || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1)
                    {
                        // Win 8.1+ support: Networking turn-on transition/event, in case the device was already online prior to MSA enrollment
                        Process.Start("sc.exe", "triggerinfo kdssvc start/networkon");
                    }
                }
            }
        }

        public void RemoveMSA()
        {
            string deviceName = Environment.MachineName;

            // create default session state for runspace
            InitialSessionState state = InitialSessionState.CreateDefault();
            state.ImportPSModule(new[] { "ActiveDirectory", "Kds" });

            using (Runspace runspace = RunspaceFactory.CreateRunspace(state))
            {
                // open the runspace
                runspace.Open();

                // create pipeline and feed it the script text
                using (Pipeline pipeline = runspace.CreatePipeline())
                {
                    // Turns off confirmation prompts, since this runspace has no user to answer
                    // them during the removals.
                    pipeline.Commands.AddScript("$ConfirmPreference = 'None';");
                    pipeline.Commands.AddScript("Remove-ADComputerServiceAccount –Identity " + Quote(deviceName) + " -ServiceAccount " + Quote(MSAName) + ";");
                    pipeline.Commands.AddScript("Remove-ADServiceAccount –identity " + Quote(MSAName) + ";");
                    // Added as the last command, it turns the pipeline output into text; the value
                    // returned by Invoke is then discarded.
                    pipeline.Commands.Add("Out-String");

                    pipeline.Invoke();
                }
            }
        }
    }
}
