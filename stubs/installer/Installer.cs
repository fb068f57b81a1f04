// Stand-in for Telmevo-Agent-Setup.exe, the agent's installer: takes its KEY=value arguments, writes Config.binx
// through the agent's own Configuration, sets the install registry values and writes a *_AgentSetup.log to TEMP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Telmevo.Stubs.Installer
{
    public static class Installer
    {
        /// <summary>
        /// Arguments as the Updater passes them (GUID, PASSWORD, MSGURI, FROMUPDATER, REGION, MSA, AGENTROLE),
        /// plus APIURI (where the cloud listens), INSTALLDIR (default: the registry's InstallPath, else the
        /// current folder) and EXITCODE (the code to end with, else the INSTALLER_EXIT_CODE environment variable;
        /// anything but 0 installs nothing).
        /// </summary>
        public static int Main(string[] args)
        {
            // Started from the Updater's download folder, it takes the agent's libraries from the install folder.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var folder = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Telmevo Software\\Telmevo Server Agent")?.GetValue("InstallPath") as string;
                var file = Path.Combine(folder ?? Directory.GetCurrentDirectory(), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            return Install(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Install(string[] args)
        {
            var values = args.Where(a => a.Contains("=")).ToDictionary(a => a.Substring(0, a.IndexOf('=')).ToUpperInvariant(), a => a.Substring(a.IndexOf('=') + 1).Trim('"'));
            string Value(string key) => values.TryGetValue(key, out var value) ? value : null;

            var registryHelper = new Core.RegistryHelper.RegistryHelper();
            string installDir = Value("INSTALLDIR") ?? registryHelper.GetRegValue("InstallPath");
            installDir = Path.GetFullPath(string.IsNullOrEmpty(installDir) ? Directory.GetCurrentDirectory() : installDir);
            int exitCode = int.Parse(Value("EXITCODE") ?? Environment.GetEnvironmentVariable("INSTALLER_EXIT_CODE") ?? "0");

            var log = new List<string> { $"Arguments: {string.Join(" ", args.Select(a => a.StartsWith("PASSWORD=", StringComparison.OrdinalIgnoreCase) ? "PASSWORD=***" : a))}", $"Install folder: {installDir}" };
            try
            {
                if (exitCode == 0)
                {
                    Directory.CreateDirectory(installDir);
                    registryHelper.SetRegKeyValue(RegistryHive.LocalMachine, "SOFTWARE\\Telmevo Software\\Telmevo Server Agent", "InstallPath", installDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                    registryHelper.SetRegKeyValue(RegistryHive.LocalMachine, "SOFTWARE\\Telmevo Software\\Telmevo Server Agent", "UseCustomMSA", Value("MSA") ?? "0");

                    var configuration = new Core.Configuration.Configuration { AppPath = installDir };
                    configuration.Init(new Core.EventLogger.EventLogger());
                    configuration.SetUserCredentials(Value("PASSWORD"), Guid.Parse(Value("GUID")), Value("AGENTROLE") ?? configuration.AgentRole);
                    configuration.SetServersValues(Value("MSGURI"), Value("APIURI") ?? configuration.ApiUri, Value("REGION") ?? Core.Constants.Constants.DEFAULT_REGION);
                    configuration.Save();
                    log.Add("Config.binx written");
                }
            }
            catch (Exception ex)
            {
                log.Add($"Install failed: {ex}");
                exitCode = 1603;
            }
            log.Add($"Exit code: {exitCode}");
            File.WriteAllLines(Path.Combine(Path.GetTempPath(), $"{DateTime.Now:yyyyMMddHHmmss}_AgentSetup.log"), log);
            return exitCode;
        }
    }
}
