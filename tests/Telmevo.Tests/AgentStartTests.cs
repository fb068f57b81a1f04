using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Core.EventLogger;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telmevo.Tests
{
    public class WorkstationAgent : AgentHost
    {
        public WorkstationAgent() : base("Workstation") { }
    }

    /// <summary>The agent's start and its maintenance commands, through TelmevoService.exe and the cloud stand-in.</summary>
    public class AgentStartTests : IClassFixture<WorkstationAgent>
    {
        private readonly WorkstationAgent _agent;

        public AgentStartTests(WorkstationAgent agent)
        {
            _agent = agent;
        }

        [Fact]
        public void StartsWithItsConfigurationDatabaseAndAnAuthenticatedConnection()
        {
            Assert.Contains(_agent.Sent("rest"), e => (string)e["path"] == "/Customer/getAgentConfigurationUpdate");
            Assert.True(File.Exists(Path.Combine(Core.Constants.Constants.AppDataSystemProfile, "QpAgent.db")));
            var login = _agent.Sent("login").Last();
            Assert.True((bool)login["success"]);
            Assert.Equal(AgentHost.AgentId, (string)login["facts"]["agentId"]);
        }

        [Fact]
        public void SavingTheConfigurationWritesWithoutAnApiUriAndReportsAFailedWrite()
        {
            var folder = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var configuration = new Core.Configuration.Configuration { AppPath = folder };
            Assert.True(configuration.Init(new Logger()));
            configuration.SetServersValues(_agent.BaseUri, null, "US");
            Assert.True(configuration.Save());

            File.Delete(configuration.GetConfigFilePath());
            Directory.CreateDirectory(configuration.GetConfigFilePath());
            Assert.False(configuration.Save());
        }

        private class Logger : IEventLogger
        {
            public void Log(string message, EventLogEntryType entryType, int id) { }
        }

        [Fact]
        public void ACommandForAnotherAgentOrOfNoKnownNameIsRefused()
        {
            var wrongGuid = _agent.Command("GetLocalAccounts", new { guid = "00000000-0000-0000-0000-000000000000" });
            Assert.Equal("ERROR", (string)wrongGuid["Status"]);
            Assert.Equal("GUID did not match with client GUID", (string)wrongGuid["Payload"]["Message"]);

            var unknown = _agent.Command("NoSuchCommand");
            Assert.Equal("ERROR", (string)unknown["Status"]);
            Assert.StartsWith("Unsupported command", (string)unknown["Payload"]["Message"]);
        }

        [Fact]
        public void UpdateAgentRegistersAndRunsTheUpdaterTask()
        {
            var reply = _agent.Command("UpdateAgent");

            Assert.Equal("SUCCESS", (string)reply["Status"]);
            var task = _agent.Model()["ScheduledTasks"].First(t => (string)t["Name"] == "Telmevo Updater");
            Assert.EndsWith("AgentUpdater.exe", (string)task.SelectToken("$..Path"));
            AgentHost.WaitFor(() => _agent.Sent("rest").Any(e => (string)e["path"] == "/Customer/getLastestAgentVersionInfo"), 60);
        }

        [Fact]
        public void AMessageTheCloudRefusedIsStoredAndResentAfterTheCloudRestarts()
        {
            _agent.Set(new { notificationAck = false });
            _agent.Command("EnableLocalAccounts", new { userIds = new[] { LocalJobsTests.Machine + "1004" }, enabled = true });
            JObject refused = null;
            AgentHost.WaitFor(() => (refused = _agent.Sent("notification").LastOrDefault(n => (bool?)n["acked"] == false)) != null, 60);
            string messageId = (string)refused["payload"]["messageId"];

            _agent.Set(new { notificationAck = true });
            int logins = _agent.Sent("login").Count();
            _agent.StopCloud();
            _agent.StartCloud();

            AgentHost.WaitFor(() => _agent.Sent("login").Count() > logins, 90);
            AgentHost.WaitFor(() => _agent.Sent("notification").Any(n => (string)n["payload"]["messageId"] == messageId && (bool?)n["acked"] == true), 60);
        }
    }
}
