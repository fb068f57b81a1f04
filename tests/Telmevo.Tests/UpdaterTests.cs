using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telmevo.Tests
{
    /// <summary>AgentUpdater.exe run from the install folder as the "Telmevo Updater" task runs it, against the cloud stand-in.</summary>
    public class UpdaterTests : IClassFixture<WorkstationAgent>
    {
        private readonly WorkstationAgent _agent;
        private string Temp => _agent.Environment["TMPDIR"];
        private string Installer => Path.Combine(_agent.InstallDir, "Telmevo-Agent-Setup.exe");

        public UpdaterTests(WorkstationAgent agent)
        {
            _agent = agent;
        }

        /// <summary>Runs the Updater once; gives what it logged (event ids 500x) and what reached the cloud stand-in.</summary>
        private (List<string> Events, List<JObject> Sent) RunUpdater(string installerExitCode = null)
        {
            var logged = Directory.GetFiles(_agent.EventLogDir, "*.log", SearchOption.AllDirectories);
            int lastSent = (int)_agent.Get("/operator/sent").Last()["n"];
            if (installerExitCode != null)
                _agent.Environment["INSTALLER_EXIT_CODE"] = installerExitCode;
            try
            {
                var updater = _agent.Run(Path.Combine(_agent.InstallDir, "AgentUpdater.exe"), "");
                Assert.True(updater.WaitForExit(120000));
                Assert.Equal(0, updater.ExitCode);
            }
            finally
            {
                _agent.Environment.Remove("INSTALLER_EXIT_CODE");
            }
            var events = Directory.GetFiles(_agent.EventLogDir, "*.log", SearchOption.AllDirectories).Except(logged)
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Select(File.ReadAllLines)
                .Where(l => l[0].StartsWith("InstanceID: 500")).Select(l => l.Last().Trim()).ToList();
            return (events, _agent.Get("/operator/sent").Cast<JObject>().Where(e => (int)e["n"] > lastSent).ToList());
        }

        private string[] SetupLogs() => Directory.GetFiles(Temp, "*_AgentSetup.log").OrderBy(f => f).ToArray();

        [Fact]
        public void AnUpToDateAgentOrANewerVersionNotAllowedDownloadsNothing()
        {
            foreach (var newest in new[] { new { version = "1.0.0.0", allowupdate = true }, new { version = "2.0.0.0", allowupdate = false } })
            {
                _agent.Set(new { newestVersion = newest });

                var run = RunUpdater();

                Assert.Equal(new[] { "Searching for updates", "This agent is up to date" }, run.Events);
                Assert.Equal(new[] { "/Customer/getLastestAgentVersionInfo" }, run.Sent.Select(e => (string)e["path"]));
            }
        }

        [Fact]
        public void ANewerAllowedVersionIsDownloadedCheckedWithTheReleaseSumAndInstalled()
        {
            var sumTool = _agent.Run(Path.Combine(_agent.InstallDir, "GenerateSHA256SumFile.exe"), "");
            sumTool.WaitForExit();
            var sha256Sum = File.ReadAllText(Path.Combine(_agent.InstallDir, "SHASumInfo.txt")).Substring("sha256Sum: ".Length);
            _agent.Set(new { newestVersion = new { version = "2.0.0.0", allowupdate = true, installer = Installer, sha256Sum } });
            var configWritten = File.GetLastWriteTimeUtc(Path.Combine(_agent.InstallDir, "Config.binx"));
            var downloads = Directory.GetFiles(Temp, "QPUpdate_*.exe");

            var run = RunUpdater();

            Assert.Equal(new[] { "Searching for updates", "Installing new agent update version 2.0.0.0", "Agent sucessfully updated to version 2.0.0.0" }, run.Events);
            Assert.Equal(200, (int)run.Sent.Single(e => (string)e["kind"] == "download")["status"]);
            Assert.Equal(sha256Sum, (string)run.Sent.Single(e => (string)e["path"] == "/Customer/checkSumLastestAgent")["body"]["sha256Sum"]);
            Assert.Equal($"Arguments: /quiet /norestart GUID={AgentHost.AgentId} PASSWORD=*** MSGURI={_agent.BaseUri} FROMUPDATER=1 REGION=US MSA=0 AGENTROLE=Workstation",
                File.ReadLines(SetupLogs().Last()).First());
            Assert.True(File.GetLastWriteTimeUtc(Path.Combine(_agent.InstallDir, "Config.binx")) > configWritten);
            Assert.Equal(downloads, Directory.GetFiles(Temp, "QPUpdate_*.exe"));
        }

        [Fact]
        public void AChecksumMismatchInstallsNothingAndAFailedInstallUploadsItsLog()
        {
            _agent.Set(new { newestVersion = new { version = "2.0.0.0", allowupdate = true, installer = Installer, sha256Sum = "not-the-sum" } });
            var setupLogs = SetupLogs();

            var mismatch = RunUpdater();

            Assert.Equal(new[] { "Searching for updates", "Installing new agent update version 2.0.0.0", "The checksum is not matching", "Update Failed: The checksum is not matching" }, mismatch.Events);
            Assert.Equal(setupLogs, SetupLogs());

            _agent.Set(new { newestVersion = new { sha256Sum = (string)null } });

            var failed = RunUpdater("2");

            Assert.StartsWith("Update failed with code ", failed.Events.Last());
            var upload = failed.Sent.Single(e => (string)e["kind"] == "upload");
            Assert.Equal(new object[] { "/Customer/uploadLogsFile", 200 }, new object[] { (string)upload["path"], (int)upload["status"] });
            Assert.Equal(AgentHost.AgentId, (string)upload["parts"].Single(p => (string)p["name"] == "data")["value"]["agentId"]);
            var unzipped = Path.Combine(_agent.Folder, "uploaded");
            Core.ZipHelper.Helpers.ZipHelper.ExtractZipFile((string)upload["parts"].Single(p => (string)p["name"] == "file")["savedAs"], unzipped);
            Assert.Equal(File.ReadAllText(SetupLogs().Last()), File.ReadAllText(Directory.GetFiles(unzipped).Single()));
            Assert.EndsWith("Exit code: 2", File.ReadAllText(SetupLogs().Last()).Trim());
        }
    }
}
