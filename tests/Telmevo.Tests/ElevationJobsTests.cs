using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Xml.Linq;
using Core.EventLogger;
using Newtonsoft.Json.Linq;
using Telmevo.Agent.EndUserElevation;
using Telmevo.Agent.FenvoDex;
using Telmevo.Agent.FenvoDex.Models;
using Xunit;

namespace Telmevo.Tests
{
    /// <summary>End-user elevation, passwordless and credential validation through the running agent, and the UAC replies' mapping.</summary>
    public class ElevationJobsTests : IClassFixture<WorkstationAgent>
    {
        private const string Kiosk = LocalJobsTests.Machine + "1003", OldUser = LocalJobsTests.Machine + "1004";
        private const string ElevateProvider = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}";
        private const string PasswordlessProvider = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}";
        private readonly WorkstationAgent _agent;

        public ElevationJobsTests(WorkstationAgent agent)
        {
            _agent = agent;
        }

        /// <summary>A value of the agent's registry (Mono's file registry: values.xml per key, folders lowercased), null when absent.</summary>
        private string Reg(string hive, string key, string name)
        {
            var file = Path.Combine(new[] { _agent.Environment["MONO_REGISTRY_PATH"], hive }.Concat(key.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());
            for (int tries = 0; ; tries++)
                try { return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value : null; }
                catch (System.Xml.XmlException) when (tries < 20) { System.Threading.Thread.Sleep(100); } // read while Mono rewrites it
        }

        /// <summary>Mono writes a changed key to its file a few seconds later.</summary>
        private void AssertReg(string expected, string hive, string key, string name)
        {
            try { AgentHost.WaitFor(() => Reg(hive, key, name) == expected, 10); }
            catch (TimeoutException) { }
            Assert.Equal(expected, Reg(hive, key, name));
        }

        private bool Logged(string text) => Directory.GetFiles(Path.Combine(_agent.EventLogDir, "Telmevo Events")).Any(f => File.ReadAllText(f).Contains(text));

        private bool IsAdministrator(string sid) => _agent.Model()["Local"]["Groups"].First(g => (string)g["Sid"] == "S-1-5-32-544")["Members"].Any(m => (string)m == sid);

        private IEnumerable<string> Completed() => _agent.Sent("rest").Where(e => (string)e["path"] == "/features/elevation/completeRequest").Select(e => (string)e["body"]["RequestId"]);

        [Fact]
        public void ElevationConfigWritesTheProviderTheRunKeyAndTheBranding()
        {
            string logo = $"logo-{Guid.NewGuid():N}.png", icon = $"icon-{Guid.NewGuid():N}.ico";
            _agent.Set(new { logos = new Dictionary<string, string> { [logo] = Convert.ToBase64String(new byte[] { 1, 2, 3 }), [icon] = Convert.ToBase64String(new byte[] { 4, 5 }) } });
            // A tray app that only exits, so its launch in each user's session can be seen.
            string trayApp = Path.Combine(_agent.InstallDir, "Telmevo.ElevateApp.exe");
            File.WriteAllText(trayApp, "#!/bin/sh\nexit 0\n");
            Process.Start("chmod", $"+x \"{trayApp}\"").WaitForExit();

            var on = _agent.Command("SetEndUserElevationConfig", new { enabled = true, logo, icon, companyName = "Elevation Test Co" });

            Assert.Equal("SUCCESS", (string)on["Status"]);
            Assert.Equal("End-User Elevation Enabled", (string)on["Payload"]["Message"]);
            AssertReg("WelbeNiaElevateCredentialProvider", "LocalMachine", ElevateProvider, "");
            AssertReg("WelbeNiaElevateCredentialProvider.dll", "ClassesRoot", @"CLSID\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}\InprocServer32", "");
            AssertReg("Apartment", "ClassesRoot", @"CLSID\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}\InprocServer32", "ThreadingModel");
            AssertReg(trayApp, "LocalMachine", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "TelmevoElevateApp");
            var model = _agent.Model();
            Assert.All(model["Sessions"], s => Assert.Contains(s["Processes"], p => (string)p["Name"] == "telmevo.elevateapp.exe"));
            Assert.DoesNotContain(model["ScheduledTasks"], t => ((string)t["Name"]).StartsWith("Telmevo Elevate App"));
            AssertReg(logo, "LocalMachine", @"SOFTWARE\Telmevo Software", "image");
            AssertReg(icon, "LocalMachine", @"SOFTWARE\Telmevo Software", "icon");
            AssertReg("Elevation Test Co", "LocalMachine", @"SOFTWARE\Telmevo Software", "companyName");
            string logoFolder = Core.Constants.Constants.AppDataLocal + "Logo";
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(logoFolder, logo)));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(logoFolder, icon)));

            var off = _agent.Command("SetEndUserElevationConfig", new { enabled = false, logo = "" });

            Assert.Equal("End-User Elevation Disabled", (string)off["Payload"]["Message"]);
            AssertReg(null, "LocalMachine", ElevateProvider, "");
            AssertReg(null, "ClassesRoot", @"CLSID\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}\InprocServer32", "");
            AssertReg(null, "LocalMachine", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "TelmevoElevateApp");
            // Disabling leaves the branding as it was.
            AssertReg(logo, "LocalMachine", @"SOFTWARE\Telmevo Software", "image");
            File.Delete(Path.Combine(logoFolder, logo));
            File.Delete(Path.Combine(logoFolder, icon));
        }

        [Fact]
        public void ApproveAndDenyAreRelayedToTheUsersTray()
        {
            var approve = _agent.Command("ApproveEndUserElevationRequest", new { accountSID = Kiosk, link = "https://example.com/activate/1", duration = "30" });
            Assert.Equal("SUCCESS", (string)approve["Status"]);
            Assert.Equal("EndUserElevation Sign-in Approved", (string)approve["Payload"]["Message"]);

            var deny = _agent.Command("DenyEndUserElevationRequest", new { accountSID = OldUser });
            Assert.Equal("SUCCESS", (string)deny["Status"]);
            Assert.Equal("EndUserElevation Request Denied", (string)deny["Payload"]["Message"]);
            // No tray app is connected here: each notice reaches the tray server, which finds no client for the user.
            AgentHost.WaitFor(() => Logged($"SID {Kiosk}. Client not found") && Logged($"SID {OldUser}. Client not found"), 10);

            var badDuration = _agent.Command("ApproveEndUserElevationRequest", new { accountSID = Kiosk, link = "x", duration = "half an hour" });
            Assert.Equal("ERROR", (string)badDuration["Status"]);
        }

        [Fact]
        public void ActivationGrantsAdministratorsUntilItsEndAndTheCompletionReachesTheCloudEvenAfterAnOutage()
        {
            string first = "elevtests-" + Guid.NewGuid().ToString("N"), second = "elevtests-" + Guid.NewGuid().ToString("N");
            var started = Stopwatch.StartNew();
            var activate = _agent.Command("ActivateEndUserElevationRequest", new { requestId = first, accountSID = OldUser, duration = "1" });

            Assert.Equal("SUCCESS", (string)activate["Status"]);
            Assert.True(IsAdministrator(OldUser));
            // A request id already stored is reported as activated again.
            Assert.Equal("SUCCESS", (string)_agent.Command("ActivateEndUserElevationRequest", new { requestId = first, accountSID = OldUser, duration = "1" })["Status"]);

            System.Threading.Thread.Sleep(20000);
            var secondStarted = Stopwatch.StartNew();
            Assert.Equal("SUCCESS", (string)_agent.Command("ActivateEndUserElevationRequest", new { requestId = second, accountSID = Kiosk, duration = "1" })["Status"]);
            Assert.True(IsAdministrator(Kiosk));

            // The first request ends after its minute (its stored row says which account and when): membership removed, the cloud told.
            AgentHost.WaitFor(() => Completed().Contains(first), 75);
            Assert.InRange(started.Elapsed.TotalSeconds, 55, 80);
            Assert.False(IsAdministrator(OldUser));
            Assert.Single(Completed(), first);

            // The second ends while the cloud is away (kept short: the agent gives up after the cloud's ten reconnection
            // attempts): its completion stays stored and is sent once the agent reconnects.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, 57 - secondStarted.Elapsed.TotalSeconds)));
            _agent.StopCloud();
            AgentHost.WaitFor(() => Logged("Failed to send the completion of elevation request " + second), 20);
            Assert.False(IsAdministrator(Kiosk));
            _agent.StartCloud();
            AgentHost.WaitFor(() => Completed().Contains(second), 60);
            Assert.Single(Completed(), second);
        }

        [Fact]
        public void PasswordlessAndCredentialJobsAnswerAsTheirCodeDoesWithNoPeer()
        {
            string logo = $"pwdless-{Guid.NewGuid():N}.png";
            _agent.Set(new { logos = new Dictionary<string, string> { [logo] = Convert.ToBase64String(new byte[] { 7 }) } });
            var on = _agent.Command("SetPasswordlessConfig", new { enabled = true, logo });
            Assert.Equal("Passwordless Sign-in Enabled!", (string)on["Payload"]["Message"]);
            AssertReg("WelbeNiaCredentialProvider", "LocalMachine", PasswordlessProvider, "");
            AssertReg("WelbeNiaCredentialProvider.dll", "ClassesRoot", @"CLSID\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}\InprocServer32", "");
            AssertReg(logo, "LocalMachine", @"SOFTWARE\Telmevo Software", "image");
            string logoFile = Path.Combine(Core.Constants.Constants.AppDataSystemProfile + "Logo", logo);
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(logoFile));
            File.Delete(logoFile);
            var off = _agent.Command("SetPasswordlessConfig", new { enabled = false });
            Assert.Equal("Passwordless Sign-in Disabled!", (string)off["Payload"]["Message"]);
            AssertReg(null, "LocalMachine", PasswordlessProvider, "");

            // The credential provider's pipe never opened (Mono cannot create the pipe servers): the answer has nowhere to go.
            var approve = _agent.Command("ApprovePasswordlessRequest", new { requestId = "elevtests-1", username = "kiosk", password = "pw" });
            Assert.Equal("ERROR", (string)approve["Status"]);
            Assert.Contains("stream", (string)approve["Payload"]["Message"]);
            var reject = _agent.Command("ApprovePasswordlessRequest", new { requestId = "elevtests-2", status = "NO_DEVICES" });
            Assert.Equal("ERROR", (string)reject["Status"]);
            var deny = _agent.Command("DenyPasswordlessRequest", new { requestId = "elevtests-3" });
            Assert.Equal("ERROR", (string)deny["Status"]);

            // No net.pipe peer: the failure is the reply's status, with WCF's reason.
            var validate = _agent.Command("ValidateUserCredentials", new { domain = ".", username = "kiosk", password = "pw" });
            Assert.Equal("ERROR", (string)validate["Status"]);
            Assert.Equal("Failed", (string)validate["Payload"]["Message"]);
            Assert.False(string.IsNullOrEmpty((string)validate["Payload"]["Error"]));
        }

        /// <summary>The UAC server without its pipe's access rules (Mono cannot give the owner SID they need), so a client can connect in-process.</summary>
        private class OpenUacServer : EndUserElevationUACServer
        {
            protected override PipeSecurity GetPipeSecurity() => null;
        }

        private class Logger : IEventLogger
        {
            public void Log(string message, EventLogEntryType entryType, int id) { }
        }

        /// <summary>The cloud's answer to an elevation request; a null answer is a failed call.</summary>
        private class Cloud : IFenvoDex
        {
            public EndUserElevationResponse Next;
            public Task<EndUserElevationResponse> EndUserElevationRequest(EndUserElevationRequest request) => Next != null ? Task.FromResult(Next) : throw new Exception("Service unavailable");
            public bool Init(FenvoDexParams fenvoDexParams) => throw new NotImplementedException();
            public Task<AgentConfiguration> DownloadConfiguration(string installToken, Guid customerGuid, string apiUri, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<AgentConfiguration> DownloadConfiguration(Guid agentId, string password, string apiUri, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<AgentVersionInfo> GetNewestAgentVersion(Version currentVersion, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<bool> SendInstallResult(string customerGuid, string installToken, bool success, string apiUrl, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<bool> SendUpdateResult(string customerGuid, string password, bool success, string apiUrl, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<bool> SendUninstallResult(string customerGuid, string password, bool success, string apiUrl, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<bool> UploadSnapshotFileAsync(string file, string contentType, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<bool> UploadAgentLogsAsync(string file, string contentType, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<Sha256SumResponse> CheckSumNewestAgent(string sha256Sum, string qpUniqueAgentId) => throw new NotImplementedException();
            public Task<PasswordlessResponse> PasswordlessLoginRequest(string email, string requestID) => throw new NotImplementedException();
            public Task<EndUserElevationResponse> EndUserElevationRequestComplete(EndUserElevationRequestComplete requestComplete) => throw new NotImplementedException();
            public void Dispose() { }
        }

        [Fact]
        public void UacRepliesMapTheCloudsAnswerToTheCredentialProvidersStatus()
        {
            var cloud = new Cloud();
            // Not disposed: the pipe servers its Init starts cannot be created under Mono, and Dispose rethrows that.
            var elevation = new EndUserElevation();
            using (var server = new OpenUacServer { EndUserElevation = elevation })
            {
                elevation.Init(new Logger(), cloud, null);
                server.Start(new Logger());
                using (var client = new NamedPipeClientStream(".", "EndUserElevationUAC", PipeDirection.InOut))
                {
                    client.Connect(10000);
                    var writer = new StreamWriter(client) { AutoFlush = true };
                    var reader = new StreamReader(client);
                    JObject Ask(EndUserElevationResponse answer)
                    {
                        cloud.Next = answer;
                        writer.WriteLine(new JObject { ["command"] = "RequestElevation", ["AccountId"] = Kiosk, ["Reason"] = "install" }.ToString(Newtonsoft.Json.Formatting.None));
                        return JObject.Parse(reader.ReadLine());
                    }

                    var pending = Ask(new EndUserElevationResponse { Status = (int)EndUserElevationStatus.PENDING, RequestId = "r1" });
                    Assert.Equal((0, 0, Kiosk), ((int)pending["Status"], (int)pending["Command"], (string)pending["UserSid"]));
                    Assert.Equal(8, (int)Ask(new EndUserElevationResponse { Status = (int)EndUserElevationStatus.REQUEST_ALREADY_ACTIVE })["Status"]);
                    Assert.Equal(9, (int)Ask(new EndUserElevationResponse { Status = (int)EndUserElevationStatus.REJECTED, RejectReason = "ACCOUNT_NOT_FOUND" })["Status"]);
                    Assert.Equal(10, (int)Ask(new EndUserElevationResponse { Status = (int)EndUserElevationStatus.DENIED })["Status"]);
                    var failed = Ask(null);
                    Assert.Equal(10, (int)failed["Status"]);
                    Assert.Equal("Service unavailable", (string)failed["Message"]);
                }
            }
        }
    }
}
