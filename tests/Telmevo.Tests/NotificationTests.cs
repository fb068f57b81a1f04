using System;
using System.IO;
using System.Linq;
using System.Text;
using Core.ADService.Models;
using Core.Constants;
using Core.DomainService.Models;
using Core.LocalAccountService;
using Newtonsoft.Json.Linq;
using TelmeVo.Agent.Notifications.Extensions;
using TelmeVo.Agent.Notifications.Helpers;
using Xunit;

namespace Telmevo.Tests
{
    /// <summary>The notifications the agent sent to the cloud stand-in.</summary>
    internal static class Notifications
    {
        public static JToken[] Of(AgentHost agent, string command) =>
            agent.Sent("notification").Select(n => n["payload"]).Where(p => (string)p["command"] == command).Select(p => p["data"]).ToArray();

        public static JToken Wait(AgentHost agent, string command, Func<JToken, bool> match, int seconds = 60)
        {
            JToken found = null;
            AgentHost.WaitFor(() => (found = Of(agent, command).LastOrDefault(match)) != null, seconds);
            return found;
        }
    }

    /// <summary>Notifications on a domain controller: user, group and policy changes (whoever made them), natural unlock and password-filter messages.</summary>
    public class ADNotificationTests : IClassFixture<ADServerAgent>
    {
        private readonly ADServerAgent _agent;

        public ADNotificationTests(ADServerAgent agent)
        {
            _agent = agent;
        }

        private void Ok(string command, object parameters) => Assert.Equal("SUCCESS", (string)_agent.Command(command, parameters)["Status"]);

        private static bool HasMember(JToken group, string name) => group["Members"].Any(m => (string)m["SamAccountName"] == name);

        private static bool AdminsWith(JToken groups, string name, bool member) => groups.Any(g => (string)g["GroupName"] == "Domain Admins" && HasMember(g, name) == member);

        [Fact]
        public void DomainUsersAddedDisabledAndDeletedAndTheirGroupsAreReported()
        {
            Ok("CreateJITAccount", new { username = "ntfjit", password = "Qx7!mLp2wN", displayName = "Notify Temp", privilegedGroup = "Domain Admins", expirationInMinutes = 60 });
            string id = _agent.Id("ntfjit");
            Func<JToken, bool> mine = u => (string)u["UserId"] == id;
            Assert.True((bool)Notifications.Wait(_agent, "UPDATEDUSER", mine)["Enabled"]);
            Notifications.Wait(_agent, "PRIVILEGEDGROUPCHANGED", d => AdminsWith(d, "ntfjit", true));

            Ok("EnableUsers", new { userIds = new[] { id }, enabled = false });
            Notifications.Wait(_agent, "UPDATEDUSER", u => mine(u) && !(bool)u["Enabled"]);
            Ok("DeleteJITAccount", new { userId = id });
            Notifications.Wait(_agent, "UPDATEDUSER", u => mine(u) && (bool)u["Deleted"]);
            Notifications.Wait(_agent, "PRIVILEGEDGROUPCHANGED", d => AdminsWith(d, "ntfjit", false));
        }

        [Fact]
        public void ALockoutWrittenByAnotherProcessIsReportedAndThenUnlockedWhenItEnds()
        {
            // Another process writes that the domain controller locked dave out after bad passwords, under a one-minute lockout.
            var lockedAt = DateTime.UtcNow;
            _agent.EditModel(m =>
            {
                var objects = m["Domain"]["Objects"];
                objects.First(o => (string)o["Dn"] == "DC=corp,DC=example,DC=com")["A"]["lockoutDuration"] = new JArray(-TimeSpan.FromMinutes(1).Ticks);
                var dave = objects.First(o => (string)o["A"]["sAMAccountName"]?[0] == "dave")["A"];
                dave["lockoutTime"] = new JArray(lockedAt.ToFileTimeUtc());
                dave["badPwdCount"] = new JArray(5);
            });
            string id = _agent.Id("dave");
            Notifications.Wait(_agent, "UPDATEDUSER", u => (string)u["UserId"] == id && (bool)u["IsLocked"], 20);

            // The unlock is counted from the lockout time, not from the report.
            Assert.False((bool)Notifications.Wait(_agent, "NATURALUNLOCK", u => (string)u["UserId"] == id, 90)["IsLocked"]);
            Assert.InRange((DateTime.UtcNow - lockedAt).TotalSeconds, 55, 85);
        }

        [Fact]
        public void TheStartsGroupListPolicyChangesAndPasswordFilterMessagesAreReported()
        {
            // A new install sends every monitored group once; its first user sync into an empty store sends nothing.
            AgentHost.WaitFor(() => Notifications.Of(_agent, "PRIVILEGEDGROUPCHANGED").Any(), 60);
            var first = Notifications.Of(_agent, "PRIVILEGEDGROUPCHANGED")[0];
            Assert.True(first.Count() > 2 && AdminsWith(first, "Administrator", true));
            Assert.Empty(Notifications.Of(_agent, "UPDATEDUSERMULTIPLE"));

            Ok("UpdatePasswordPolicies", new { minPasswordLength = 8, passwordProperties = "DOMAIN_PASSWORD_COMPLEX", lockoutThreshold = 7, passwordHistoryLength = 24 });
            var policy = Notifications.Wait(_agent, "PASSWORDPOLICIESUPDATED", p => (int)p["pwdPolicy"]["LockoutThreshold"] == 7);
            Assert.Equal("corp.example.com", (string)policy["domainName"]);

            string send = Path.Combine(AgentHost.Root, "stubs", "passwordfilter", "send.js");
            AgentHost.WaitFor(() => { var p = _agent.Run("node", $"\"{send}\" --raw \"not a message\""); p.WaitForExit(); return p.ExitCode == 0; }, 30);
            _agent.Run("node", $"\"{send}\" ntfuser \"Fl7#ter9Pw\"").WaitForExit();
            var change = Notifications.Wait(_agent, "PASSWORDCHANGEDOFFLINE", c => (string)c["SamAccountName"] == "ntfuser");
            Assert.Equal("Fl7#ter9Pw", (string)change["Password"]);
            Assert.Single(Notifications.Of(_agent, "PASSWORDCHANGEDOFFLINE"));
            Assert.True(_agent.Logged(SocketServerConstants.SocketServerDiscardMessage));
            // The password never reaches the message store.
            foreach (var file in Directory.GetFiles(Constants.AppDataSystemProfile, "QpAgent.db*"))
                Assert.DoesNotContain("Fl7#ter9Pw", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        }
    }

    /// <summary>Notifications of this machine's local accounts and of Windows logons at this machine.</summary>
    public class LocalNotificationTests : IClassFixture<WorkstationAgent>
    {
        private readonly WorkstationAgent _agent;

        public LocalNotificationTests(WorkstationAgent agent)
        {
            _agent = agent;
        }

        private void Ok(string command, object parameters) => Assert.Equal("SUCCESS", (string)_agent.Command(command, parameters)["Status"]);

        [Fact]
        public void LocalAccountsAddedChangedLockedAndDeletedAreReported()
        {
            var reply = _agent.Command("CreateJITLocalAccount", new { username = "ntfadd", password = "J1t#Passw0rd", displayName = "Notify Add", privilegedGroup = "Administrators", expirationInMinutes = 60 });
            string sid = (string)reply["Payload"]["Values"]["user"]["SID"];
            Func<JToken, bool> mine = u => (string)u["UserId"] == sid;
            Assert.True((bool)Notifications.Wait(_agent, "UPDATEDUSER", mine)["Enabled"]);
            Ok("EnableLocalAccounts", new { userIds = new[] { sid }, enabled = false });
            Notifications.Wait(_agent, "UPDATEDUSER", u => mine(u) && !(bool)u["Enabled"]);

            // Five wrong passwords at this machine lock the account (Security-log event 4740).
            var before = Environment.GetEnvironmentVariable("TELMEVO_HOST_MODEL");
            Environment.SetEnvironmentVariable("TELMEVO_HOST_MODEL", _agent.ModelFile);
            try
            {
                for (int i = 0; i < 5; i++)
                    WindowsHost.HostModel.Logon(".\\ntfadd", "Wrong#Pass" + i);
            }
            finally { Environment.SetEnvironmentVariable("TELMEVO_HOST_MODEL", before); }
            Notifications.Wait(_agent, "UPDATEDUSER", u => mine(u) && (bool)u["IsLocked"]);

            Ok("DeleteJITLocalAccount", new { userId = sid });
            Notifications.Wait(_agent, "UPDATEDUSER", u => mine(u) && (bool)u["Deleted"]);
        }

        [Fact]
        public void InteractiveLogonsOfLocalAndDomainUsersAreReportedAndAServiceLogonIsNot()
        {
            // Logons at this machine as the README gives them, the service's first.
            foreach (var logon in new[] { "svc_sql@corp.example.com Sql!Service2024 5", "jdoe Jd0e#Local", "alice@corp.example.com Sales#Pass01 10" })
            {
                var process = _agent.Run(Path.Combine(_agent.InstallDir, "logon.exe"), logon);
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            var jdoe = Notifications.Wait(_agent, "LOGONREGISTERED", l => (string)l["SamAccountName"] == "jdoe");
            var alice = Notifications.Wait(_agent, "LOGONREGISTERED", l => (string)l["SamAccountName"] == "alice");
            Assert.Equal((LocalJobsTests.Machine + "1001", Environment.MachineName, "2"), ((string)jdoe["UserId"], (string)jdoe["Domain"], (string)jdoe["LogonType"]));
            Assert.StartsWith((string)_agent.Model()["Domain"]["Sid"] + "-", (string)alice["UserId"]);
            Assert.Equal(("CORP", "10"), ((string)alice["Domain"], (string)alice["LogonType"]));
            Assert.Equal(2, Notifications.Of(_agent, "LOGONREGISTERED").Length);
        }
    }

    /// <summary>The comparisons the user and policy notifications rest on.</summary>
    public class NotificationRuleTests
    {
        private static readonly DateTime Set = new DateTime(2026, 3, 1, 10, 0, 0, 300, DateTimeKind.Utc);

        private static ADUserInfo Ann() => new ADUserInfo { Id = "7c1e2f40-0000-4000-8000-000000000001", SamAccountName = "ann", DisplayName = "Ann Lee", GivenName = "Ann", Surname = "Lee", Email = "ann@corp.example.com", OrganizationalUnit = "Corp/Sales/", Enabled = true, LastPasswordSet = Set };

        [Fact]
        public void DirectoryUsersChangeInTheirTrackedValuesWithDatesComparedToTheSecond()
        {
            var helper = new CheckADUserValuesHelper();
            var stored = Ann().GetUserInfo();
            var live = Ann();
            live.LastPasswordSet = Set.AddMilliseconds(600);
            live.Mobile = "+1 555 0100";
            live.IsExpired = live.PasswordNeverExpires = true;
            Assert.False(helper.HasChanged(live, stored));
            Assert.Equal(Set, stored.LastPasswordSet);

            live.LastPasswordSet = Set.AddSeconds(1);
            live.AccountExpires = Set.AddDays(30);
            live.Email = null;
            live.Surname = "Park";
            live.IsLocked = true;
            Assert.True(helper.HasChanged(live, stored));
            Assert.Equal((Set.AddSeconds(1), Set.AddDays(30), (string)null, "Park", true), (stored.LastPasswordSet, stored.AccountExpires, stored.Email, stored.Surname, stored.IsLocked));
            Assert.False(helper.HasChanged(live, stored));
        }

        [Fact]
        public void LocalAccountsAreComparedWithoutUnitAndNamesTheyDoNotHave()
        {
            var live = new LocalUserInfo { Id = "S-1-5-21-1-2-3-1005", SID = "S-1-5-21-1-2-3-1005", SamAccountName = "kiosk", DisplayName = "Kiosk User", Enabled = true };
            var stored = live.GetUserInfo();
            // The store keeps "" where a local account has no unit or names: the directory comparison would see a change each time.
            Assert.True(new CheckADUserValuesHelper().HasChanged(live, live.GetUserInfo()));
            var helper = new CheckLocalUserValuesHelper();
            Assert.False(helper.HasChanged(live, stored));

            live.DisplayName = "Kiosk";
            live.UserCannotChangePassword = true;
            Assert.True(helper.HasChanged(live, stored));
            Assert.Equal(("Kiosk", true), (stored.DisplayName, stored.UserCannotChangePassword));
        }

        [Fact]
        public void StoredUsersDropUnsetDatesAndPoliciesChangeInAnyField()
        {
            var never = Ann();
            never.LastPasswordSet = DateTime.FromFileTimeUtc(0);
            never.GivenName = never.OrganizationalUnit = null;
            var info = never.GetUserInfo();
            Assert.Equal(((DateTime?)null, "", ""), (info.LastPasswordSet, info.GivenName, info.OrganizationalUnit));

            CurrentDomainPolicy Live() => new CurrentDomainPolicy { LockoutDuration = TimeSpan.FromMinutes(30), MaxPasswordAge = TimeSpan.FromDays(42), MinPasswordLength = 8, LockoutThreshold = 5, PasswordHistoryLength = 24, PasswordProperties = "DOMAIN_PASSWORD_COMPLEX", Name = "corp.example.com", DistinguishedName = "DC=corp,DC=example,DC=com" };
            var stored = Live().GetDomainPolicy();
            Assert.False(stored.HasChanged(Live().GetDomainPolicy()));
            var shorter = Live();
            shorter.LockoutDuration = TimeSpan.FromMinutes(1);
            Assert.True(stored.HasChanged(shorter.GetDomainPolicy()));
            var complex = Live();
            complex.PasswordProperties = "DOMAIN_PASSWORD_STORE_CLEARTEXT";
            Assert.True(stored.HasChanged(complex.GetDomainPolicy()));
            Assert.True(stored.HasChanged(null));
        }
    }
}
