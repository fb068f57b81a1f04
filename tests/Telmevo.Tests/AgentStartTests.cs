using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.EventLogger;
using Core.MessagingQueue;
using Core.MessagingQueue.Models;
using Core.SocketClient;
using Core.SocketClient.Enums;
using Core.SocketClient.Extensions;
using Core.SocketClient.Models;
using Newtonsoft.Json.Linq;
using TelmeVo.Agent.LocalDataBase;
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
            Assert.True(configuration.Init(new Cloud()));
            configuration.SetServersValues(_agent.BaseUri, null, "US");
            Assert.True(configuration.Save());

            File.Delete(configuration.GetConfigFilePath());
            Directory.CreateDirectory(configuration.GetConfigFilePath());
            Assert.False(configuration.Save());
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

        /// <summary>A cloud connection that takes every message or none, and a log that keeps nothing.</summary>
        private class Cloud : ICommandService, IEventLogger
        {
            public bool Takes;
            public Task SendMessage(bool isDelayed, object command, Func<bool, Task> ack) => ack(Takes);
            public bool IsConnected => Takes;
            public void Log(string message, System.Diagnostics.EventLogEntryType entryType, int id) { }
            public void OpenPubsub() { }
            public void OnMessageReceived(Func<JObject, Task<SocketClientCallback>> f) { }
            public void OnMessageError(Func<Exception, Task> f) { }
            public void OnDisconnected(Action<string> f) { }
            public void OnConnected(Func<Task> f) { }
            public void OnConnectionErrorAsync(Func<Task> f) { }
            public void OnError(Func<Exception, Task> f) { }
            public void Close() { }
            public bool Init(SocketParams socketParams) => true;
            public bool SetAppVersion(string appVersion) => true;
            public void Dispose() { }
        }

        [Fact]
        public async Task QueuedMessagesWithoutARefIdOrAMessageIdAreRemovedOnceSent()
        {
            var db = new LocalDataBase("Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db"));
            db.CreateDatabase();
            var cloud = new Cloud();
            var queue = new MessageQueue();
            queue.Init(new MessageParams { EventLogger = cloud, SocketClient = cloud, LocalDataBase = db });

            await queue.EnqueueMessage(new { command = "PLAIN" });
            await queue.EnqueueMessage(new { command = "UPDATEDUSER", messageId = Guid.NewGuid() });
            Assert.Equal(2, db.Messages.Count());
            cloud.Takes = true;
            await queue.EnqueuePendingMessages();
            Assert.Empty(db.Messages);
        }

        [Fact]
        public void ChannelNamesAreTheSameInEveryCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                Assert.Equal("PING", Channels.Ping.GetName());
                Assert.Equal("COMMAND", RPCEvents.Command.GetName());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
