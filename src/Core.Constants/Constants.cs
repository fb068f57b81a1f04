/*
 * Holds values shared across the agent: a region-to-API address map, file and folder names for
 * installers, checksums, profiler snapshots and log archives, and base folder paths computed once
 * when the class is first used. GetLine relies on [CallerLineNumber]: the compiler passes the
 * calling line, so ordinary calls never see the 0 default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Core.Constants
{
    public class Constants
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so a lookup needs "US" or "EU" exactly;
        /// the indexer throws KeyNotFoundException for any other region.
        /// </summary>
        public static Dictionary<string, string> RegionServers = new Dictionary<string, string>()
        {{"US", "https://api.agent-service.example"}, {"EU", "https://eu-api.agent-service.example"}};
        /// <summary>
        /// The region used when the configuration names none; a key of RegionServers.
        /// </summary>
        public const string DEFAULT_REGION = "US";
        public const string CompanyName = "WelbeNia";
        public const string TelmeVoInstallerFileName = "Telmevo-Agent-Setup.exe";
        /// <summary>
        /// Checksum file content template, e.g. a hash value h gives "sha256Sum: h".
        /// </summary>
        public const string CheckSumFileContentFormat = "sha256Sum: {0}";
        public const string CheckSumFileName = "SHASumInfo.txt";
        public const string DotTraceTools = "dotTrace.CommandLineTools";
        public const string SnapshotFolder = "TelmevoProfileSnapshot";
        public const string SnapshotZipFile = "TelmevoProfileSnapshot.zip";
        public const string ZipContentType = "application/zip";
        public const string InstallLogZipFile = "TelmevoAgentInstallerLog.zip";
        public const string InstallLogFolder = "TelmevoAgentInstallerLog";
        public const string AgentLogFolder = "TelmevoAgentLog";
        public const string AgentLogZipFile = "TelmevoAgentLog.zip";
        public const string EventLogSessionPath = "Telmevo Events";
        public const string DotTraceToolsDownloadMessage = "Download DotTrace command tool from https://www.jetbrains.com/profiler/download/#section=commandline";
        public const string DotTraceToolsSetupMessage = "And Unzip in the following path {0} and rename as '{1}'";
        public const string DotTraceToolsErrorMessage = "DotTrace tool doesn't set up";
        public const string AgentGetMessageUriError = "Get MsgUri error :{0}";
        public const string DBCreationError = "Error trying to create database";
        /// <summary>
        /// A region in lower case plus this suffix rebuilds a host in RegionServers: "eu" gives the
        /// EU entry's host name.
        /// </summary>
        public const string ApiUriDomain = "-api.agent-service.example";
		/// <summary>
		/// LocalDBPath and AppDataLocal hold the same machine-wide application data folder with a
		/// trailing separator, so file names can be appended directly.
		/// </summary>
		public static string LocalDBPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Telmevo Software" + Path.DirectorySeparatorChar;
        public static string AppDataLocal = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Telmevo Software" + Path.DirectorySeparatorChar;
        /// <summary>
        /// The Local app data folder of the LocalSystem profile, e.g. C:\Windows\System32 becomes
        /// C:\Windows\System32\config\systemprofile\AppData\Local\ followed by the vendor folder
        /// and a separator.
        /// </summary>
        public static string AppDataSystemProfile = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "config" + Path.DirectorySeparatorChar + "systemprofile" + Path.DirectorySeparatorChar + "AppData" + Path.DirectorySeparatorChar + "Local" + Path.DirectorySeparatorChar + "Telmevo Software" + Path.DirectorySeparatorChar;

        /// <summary>
        /// The line number of the caller, used as the id of an event log entry.
        /// </summary>
        public static int GetLine([CallerLineNumber] int line = 0) => line;
    }
}
