using System;
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WindowsHost;
using Xunit;

namespace Telmevo.Tests
{
    public class MemberServerAgent : AgentHost
    {
        public MemberServerAgent() : base("AD Member") { }

        /// <summary>Changes the agent's host model as the machine or its domain controller would.</summary>
        public void Edit(Action<HostModel> change)
        {
            var before = System.Environment.GetEnvironmentVariable("TELMEVO_HOST_MODEL");
            System.Environment.SetEnvironmentVariable("TELMEVO_HOST_MODEL", ModelFile);
            try { HostModel.Update(change); }
            finally { System.Environment.SetEnvironmentVariable("TELMEVO_HOST_MODEL", before); }
        }
    }

    /// <summary>Service-account passwords and the agent's logs and profiling, on a domain member server.</summary>
    public class ServiceAccountJobsTests : IClassFixture<MemberServerAgent>
    {
        private readonly MemberServerAgent _agent;

        public ServiceAccountJobsTests(MemberServerAgent agent)
        {
            _agent = agent;
        }

        private JObject UpdateServiceAccounts(params object[] passwords) =>
            _agent.Command("UpdateServiceAccounts", new { domain = "corp.example.com", passwords = JsonConvert.SerializeObject(passwords) });

        private static ServiceEntry Service(string name, string startName) => new ServiceEntry { Name = name, StartName = startName };

        [Fact]
        public void UpdateServiceAccountsSetsThePasswordsRestartsTheRunningServicesAndAnswersPerAccount()
        {
            string sqlId = null, localId = null;
            _agent.Edit(m =>
            {
                m.SetDomainPassword(m.FindSam("svc_sql"), "New#SqlPass42", false);
                sqlId = m.FindSam("svc_sql").Guid.ToString();
                localId = m.FindLocalUser("localadmin").Sid;
                m.Services.Add(Service("SQLAgent", "CORP\\svc_sql"));
            });
            const string unknownId = "11111111-2222-3333-4444-555555555555";

            var reply = UpdateServiceAccounts(
                new { userId = sqlId, password = "New#SqlPass42", restartServices = true },
                new { userId = localId, username = "localadmin", password = "Wrong#Pass1", restartServices = false },
                new { userId = "not-a-guid", password = "Dropped#1" },
                new { userId = unknownId, password = "Unknown#1" });

            Assert.Equal("SUCCESS", (string)reply["Status"]);
            var values = reply["Payload"]["Values"];
            Assert.Equal(new[] { sqlId }, values["succeded"].Values<string>());
            var errors = values["errors"].ToDictionary(e => (string)e["userId"], e => (string)e["error"]);
            Assert.Equal(new[] { localId, unknownId }.OrderBy(x => x), errors.Keys.OrderBy(x => x));
            Assert.Contains("0x8007052E", errors[localId]);
            Assert.Equal("Unable to get username", errors[unknownId]);
            var results = values["extendedResults"].ToDictionary(r => (string)r["Resource"]["ServiceAccountResourceName"], r => (bool)r["Success"]);
            Assert.Equal(new[] { "MSSQLSERVER", "Report Cleanup", "ReportAgent", "SQL Backup", "SQLAgent" }, results.Keys.OrderBy(x => x, StringComparer.Ordinal));
            Assert.False(results["Report Cleanup"]);
            Assert.Equal(4, results.Values.Count(ok => ok));

            var model = _agent.Model();
            Assert.Equal("New#SqlPass42", (string)model["Services"].First(s => (string)s["Name"] == "MSSQLSERVER")["Password"]);
            Assert.Equal("New#SqlPass42", (string)model["ScheduledTasks"].First(t => (string)t["Name"] == "SQL Backup")["Password"]);
            Assert.Equal("L0cal#Adm2", (string)model["ScheduledTasks"].First(t => (string)t["Name"] == "Report Cleanup")["Password"]);

            // After the delay only the updated services of accounts asking for it restart; a stopped one is not started.
            JToken restart = null;
            AgentHost.WaitFor(() => (restart = _agent.Sent("notification").Select(n => n["payload"])
                .FirstOrDefault(p => (string)p["Command"] == "SERVICEACCOUNTRESTARTEVENT" && p["Data"]["Data"].Any())) != null, 60);
            var restarted = restart["Data"]["Data"].ToDictionary(d => (string)d["Item1"]["ServiceAccountResourceName"], d => (string)d["Item3"]);
            Assert.Equal(new[] { "MSSQLSERVER", "SQLAgent" }, restarted.Keys.OrderBy(x => x));
            Assert.Equal("", restarted["MSSQLSERVER"]);
            Assert.Equal("Service is not currently running", restarted["SQLAgent"]);
            Assert.False((bool)restart["Data"]["IsLocalAccounts"]);
        }

        [Fact]
        public void ServicesAndPasswordTasksMatchAnAccountInAnyOfItsLogonFormsAndCase()
        {
            var added = new[] { "SqlUpn", "SqlDns", "SqlUpper", "SqlOtherDomain", "SqlLookalike", "NoAccount", "LocalByMachine", "Upn Task", "Interactive Task" };
            _agent.Edit(m =>
            {
                m.SetDomainPassword(m.FindSam("svc_sql"), "Match#SqlPass7", false);
                m.Services.AddRange(new[]
                {
                    Service("SqlUpn", "svc_sql@corp.example.com"), Service("SqlDns", "corp.example.com\\svc_sql"), Service("SqlUpper", "CORP\\SVC_SQL"),
                    Service("SqlOtherDomain", "OTHER\\svc_sql"), Service("SqlLookalike", "CORP\\svc_sql2"), Service("NoAccount", null),
                    Service("LocalByMachine", System.Environment.MachineName + "\\LocalAdmin")
                });
                foreach (var (name, logon) in new[] { ("Upn Task", TaskLogonType.Password), ("Interactive Task", TaskLogonType.InteractiveToken) })
                    m.ScheduledTasks.Add(new TaskEntry { Folder = "\\", Name = name, Definition = new TaskDefinition { Principal = { UserId = "svc_sql@corp.example.com", LogonType = logon } } });
            });

            JObject reply;
            try
            {
                reply = UpdateServiceAccounts(
                    new { userId = "sql", username = "svc_sql", password = "Match#SqlPass7" },
                    new { userId = "local", username = "localadmin", password = "L0cal#Adm2" });
            }
            finally
            {
                _agent.Edit(m =>
                {
                    m.Services.RemoveAll(x => added.Contains(x.Name));
                    m.ScheduledTasks.RemoveAll(x => added.Contains(x.Name));
                });
            }

            var results = reply["Payload"]["Values"]["extendedResults"];
            Assert.All(results, r => Assert.True((bool)r["Success"]));
            var matched = results.Where(r => added.Contains((string)r["Resource"]["ServiceAccountResourceName"]))
                .Select(r => (string)r["Resource"]["ServiceAccountResourceName"] + "=" + (string)r["Credentials"]["userId"]);
            Assert.Equal(new[] { "LocalByMachine=local", "SqlDns=sql", "SqlUpn=sql", "SqlUpper=sql", "Upn Task=sql" }, matched.OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void GetAgentLogsUploadsAZipOfTheAgentsEventLog()
        {
            var reply = _agent.Command("GetAgentLogs");

            Assert.Equal("SUCCESS", (string)reply["Status"]);
            var upload = _agent.Sent("upload").Last(e => (string)e["path"] == "/Customer/uploadLogsFile");
            var messages = XDocument.Load(Unzip(upload)).Descendants("Message").Select(m => m.Value).ToList();
            Assert.Contains("Starting Telmevo Server Agent", messages);
            Assert.Contains("Incoming message: GetAgentLogs", messages);
        }

        [Fact]
        public void StopAppProfilingUploadsTheSnapshotOfTheRunStarted()
        {
            Assert.Equal("SUCCESS", (string)_agent.Command("StartAppProfiling")["Status"]);
            var again = _agent.Command("StartAppProfiling");
            Assert.Equal("ERROR", (string)again["Status"]);
            Assert.Equal("Starting profiling failed.", (string)again["Payload"]["Values"]);
            System.Threading.Thread.Sleep(1000);

            var reply = _agent.Command("StopAppProfiling");

            Assert.Equal("SUCCESS", (string)reply["Status"]);
            var upload = _agent.Sent("upload").Last(e => (string)e["path"] == "/Customer/uploadSnapshotFile");
            Assert.True(File.ReadAllLines(Unzip(upload)).Count(l => l.Length > 0) > 5);
        }

        /// <summary>The one file in the zip the cloud stand-in received.</summary>
        private string Unzip(JObject upload)
        {
            var dir = Path.Combine(_agent.Folder, "unzipped", (string)upload["n"]);
            ZipFile.ExtractToDirectory((string)upload["parts"].First(p => p["filename"] != null)["savedAs"], dir);
            return Directory.GetFiles(dir).Single();
        }
    }

    public class RestartServiceTests
    {
        [Fact]
        public void RestartServiceAnswersThenTheAgentExitsWithCode1After15Seconds()
        {
            using (var agent = new AgentHost("Workstation"))
            {
                var clock = Stopwatch.StartNew();
                var reply = agent.Command("RestartService");

                Assert.Equal("SUCCESS", (string)reply["Status"]);
                var process = agent.AgentProcess;
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(1, process.ExitCode);
                Assert.InRange(clock.Elapsed.TotalSeconds, 14, 60);
            }
        }
    }
}
