using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telmevo.Tests
{
    /// <summary>Reads and changes of this machine's local accounts through the running agent: queries, unlock, enable and password resets.</summary>
    public class LocalJobsTests : IClassFixture<WorkstationAgent>
    {
        internal const string Machine = "S-1-5-21-2870113522-3190436215-1736042571-";
        private const string Jdoe = Machine + "1001", LocalAdmin = Machine + "1002", Kiosk = Machine + "1003", OldUser = Machine + "1004", Unknown = Machine + "9999";
        private readonly WorkstationAgent _agent;

        public LocalJobsTests(WorkstationAgent agent)
        {
            _agent = agent;
        }

        internal static string[] Names(JObject reply) => reply["Payload"]["Values"].Select(u => (string)u["SamAccountName"]).ToArray();

        internal static JToken LocalUser(AgentHost agent, string name) => agent.Model()["Local"]["Users"].FirstOrDefault(u => (string)u["Name"] == name);

        private string[] List(object parameters)
        {
            var reply = _agent.Command("GetLocalAccounts", parameters);
            Assert.Equal("SUCCESS", (string)reply["Status"]);
            return Names(reply);
        }

        [Fact]
        public void LocalQueriesAnswerFromTheMachinesAccountsAndPolicy()
        {
            var all = _agent.Command("GetLocalAccounts", new { withStatus = true });
            Assert.Equal(new[] { "Administrator", "jdoe", "localadmin", "kiosk", "olduser" }, Names(all));
            var jdoe = all["Payload"]["Values"].First(u => (string)u["SID"] == Jdoe);
            Assert.InRange((long)jdoe["RemainingSecondsToExpire"], 2 * 86400, 3 * 86400);
            Assert.Null((DateTime?)all["Payload"]["Values"].First(u => (string)u["SID"] == LocalAdmin)["PasswordExpirationDate"]);

            var one = _agent.Command("GetLocalAccount", new { userId = Jdoe });
            Assert.Equal("John Doe", (string)one["Payload"]["Values"]["DisplayName"]);
            var none = _agent.Command("GetLocalAccount", new { userId = Unknown });
            Assert.Equal("SUCCESS", (string)none["Status"]);
            Assert.Equal(JTokenType.Null, none["Payload"]["Values"].Type);

            var policy = _agent.Command("GetLocalPwdPolicies")["Payload"]["Values"]["localAccountPolicy"];
            Assert.Equal(8, (int)policy["MinPasswordLength"]);
            Assert.Equal(5, (int)policy["LockoutThreshold"]);
            Assert.Equal(5, (int)policy["PasswordHistoryLength"]);
            Assert.Equal("42.00:00:00", (string)policy["MaxPasswordAge"]);
            Assert.Equal("00:15:00", (string)policy["LockoutDuration"]);
            Assert.Equal("PasswordPolicyComplexity", (string)policy["PasswordProperties"]);

            // Administrator and localadmin never expire, olduser must change: none of them is listed.
            var expiring = _agent.Command("GetUsersByDaysToExpireLocalAccounts", new { intervalDays = 40 });
            Assert.Equal("SUCCESS", (string)expiring["Status"]);
            var users = expiring["Payload"]["Values"]["Users"].Select(u => ((string)u["Id"], (int)u["RemainingDays"])).ToArray();
            Assert.Equal(new[] { (Jdoe, 3), (Kiosk, 39) }, users);
        }

        [Fact]
        public void AccountListFollowsTheFilterIdsAndGroups()
        {
            Assert.Equal(new[] { "jdoe" }, List(new { filterText = "jdoe" }));
            Assert.Equal(new[] { "Administrator", "localadmin" }, List(new { filterText = "dm" }));
            Assert.Equal(new[] { "jdoe" }, List(new { includedIds = new[] { Jdoe, Kiosk }, excludedIds = new[] { Kiosk } }));
            Assert.Equal(new[] { "jdoe", "localadmin", "kiosk", "olduser" }, List(new { excludedIds = new[] { Machine + "500" } }));
            // Groups decide alone: domain members and unknown groups are left out.
            Assert.Equal(new[] { "Administrator", "localadmin", "jdoe" }, List(new { securityGroups = new[] { "Administrators", "Remote Desktop Users", "No Such Group" }, filterText = "kiosk" }));
            Assert.Equal(new[] { "localadmin", "kiosk", "olduser" }, List(new { securityGroups = new[] { "Users" }, excludedIds = new[] { Jdoe } }));
        }

        [Fact]
        public void LocalAccountActionsUnlockEnableAndResetPasswords()
        {
            Assert.True((bool)_agent.Command("GetLocalAccount", new { userId = Kiosk })["Payload"]["Values"]["IsLocked"]);
            Assert.Equal("SUCCESS", (string)_agent.Command("UnlockLocalAccount", new { userId = Kiosk })["Status"]);
            Assert.False((bool)_agent.Command("GetLocalAccount", new { userId = Kiosk })["Payload"]["Values"]["IsLocked"]);
            Assert.Equal(0, (int)LocalUser(_agent, "kiosk")["BadPasswordCount"]);
            var unlockUnknown = _agent.Command("UnlockLocalAccount", new { userId = Unknown });
            Assert.Equal("ERROR", (string)unlockUnknown["Status"]);
            Assert.Equal($"User '{Unknown}' was not found.", (string)unlockUnknown["Payload"]["Message"]);

            var enabled = _agent.Command("EnableLocalAccounts", new { userIds = new[] { OldUser, Unknown }, enabled = true })["Payload"]["Values"];
            Assert.Equal(new[] { (OldUser, true, "olduser"), (Unknown, false, "") }, enabled.Select(r => ((string)r["accountId"], (bool)r["success"], (string)r["sAMAccountName"])).ToArray());
            Assert.Equal(0, (int)LocalUser(_agent, "olduser")["Flags"] & 2);
            _agent.Command("EnableLocalAccounts", new { userIds = new[] { OldUser }, enabled = false });
            Assert.Equal(2, (int)LocalUser(_agent, "olduser")["Flags"] & 2);

            string hash = (string)LocalUser(_agent, "localadmin")["PasswordHash"];
            var reset = _agent.Command("ResetLocalPasswordsByAdmin", new
            {
                resetType = "BY_ADMIN",
                passwords = new object[]
                {
                    new { userId = LocalAdmin, password = "Rot4ted#Pw!9", mustChangePasswordAtNextLogon = true },
                    new { userId = Machine + "500", password = "short", mustChangePasswordAtNextLogon = false },
                    new { userId = Unknown, password = "Rot4ted#Pw!9", mustChangePasswordAtNextLogon = false },
                }
            })["Payload"]["Updates"];
            Assert.Equal(new[] { LocalAdmin }, reset["succeded"].Select(r => (string)r["userId"]));
            Assert.Equal(new[] { 500, 404 }, reset["errors"].Select(r => (int)r["statusCode"]));
            Assert.StartsWith("The password does not meet the password policy requirements", (string)reset["errors"][0]["message"]);
            Assert.NotEqual(hash, (string)LocalUser(_agent, "localadmin")["PasswordHash"]);
            Assert.True((bool)LocalUser(_agent, "localadmin")["MustChange"]);

            var badType = _agent.Command("ResetLocalPasswordsByAdmin", new { resetType = "NO_SUCH_TYPE", passwords = new[] { new { userId = Kiosk, password = "K1osk#New2" } } });
            Assert.Equal("ERROR", (string)badType["Status"]);
        }
    }

    /// <summary>Just-in-time local accounts through the running agent.</summary>
    public class LocalJitJobsTests : IClassFixture<WorkstationAgent>
    {
        private const string Administrators = "S-1-5-32-544", Users = "S-1-5-32-545", BackupOperators = "S-1-5-32-551", RemoteManagement = "S-1-5-32-580", NoGroup = "S-1-5-32-999";
        private readonly WorkstationAgent _agent;

        public LocalJitJobsTests(WorkstationAgent agent)
        {
            _agent = agent;
        }

        private JToken User(string name) => LocalJobsTests.LocalUser(_agent, name);

        private string[] GroupsOf(string name)
        {
            var model = _agent.Model();
            string sid = (string)model["Local"]["Users"].First(u => (string)u["Name"] == name)["Sid"];
            return model["Local"]["Groups"].Where(g => g["Members"].Any(m => (string)m == sid)).Select(g => (string)g["Name"]).OrderBy(n => n).ToArray();
        }

        private string Create(string command, string name, string groupsKey, object groups)
        {
            var parameters = new JObject { ["username"] = name, ["password"] = "J1t#Passw0rd", ["displayName"] = "JIT " + name, ["expirationInMinutes"] = 60, [groupsKey] = JToken.FromObject(groups) };
            var reply = _agent.Command(command, parameters);
            Assert.Equal("SUCCESS", (string)reply["Status"]);
            return (string)reply["Payload"]["Values"]["user"]["SID"];
        }

        private string Send(string command, object parameters) => (string)_agent.Command(command, parameters)["Status"];

        private static void NearNow(JToken when, int minutes) =>
            Assert.InRange((DateTime)when, DateTime.UtcNow.AddMinutes(minutes - 2), DateTime.UtcNow.AddMinutes(minutes + 1));

        [Fact]
        public void JitLocalAccountsAreCreatedEnabledDisabledAndDeleted()
        {
            string jit1 = Create("CreateJITLocalAccount", "jit1", "privilegedGroup", "Administrators");
            Assert.Equal("Telmevo Cybersecurity JIT account", (string)User("jit1")["Description"]);
            Assert.Equal(0x10040, (int)User("jit1")["Flags"] & 0x10042);
            NearNow(User("jit1")["AccountExpires"], 60);
            Assert.Equal(new[] { "Administrators", "Users" }, GroupsOf("jit1"));
            var again = _agent.Command("CreateJITLocalAccount", new { username = "jit1", password = "J1t#Passw0rd", displayName = "JIT", privilegedGroup = "Administrators", expirationInMinutes = 60 });
            Assert.Equal("Account with this username already exists", (string)again["Payload"]["Message"]);

            string jitm = Create("CreateMultiGroupJITLocalAccount", "jitm", "privilegedGroup", new[] { "Administrators", "Remote Desktop Users", "No Such Group" });
            Assert.Equal(new[] { "Administrators", "Remote Desktop Users", "Users" }, GroupsOf("jitm"));
            string jits = Create("CreateMultiGroupJITLocalAccountSIDs", "jits", "privilegedGroupSIDs", new[] { Administrators, RemoteManagement, NoGroup });
            Assert.Equal(new[] { "Administrators", "Remote Management Users", "Users" }, GroupsOf("jits"));
            // No requested group exists: the account is not kept.
            Assert.Equal("ERROR", Send("CreateMultiGroupJITLocalAccountSIDs", new { username = "jitx", password = "J1t#Passw0rd", displayName = "JIT x", privilegedGroupSIDs = new[] { NoGroup }, expirationInMinutes = 60 }));
            Assert.Null(User("jitx"));

            Assert.Equal("SUCCESS", Send("DisableJITLocalAccount", new { id = jit1, privilegedGroup = "Administrators" }));
            Assert.Equal(2, (int)User("jit1")["Flags"] & 2);
            Assert.Equal(new[] { "Users" }, GroupsOf("jit1"));
            Assert.Equal("SUCCESS", Send("EnableJITLocalAccount", new { id = jit1, privilegedGroup = "Administrators", expirationInMinutes = 90 }));
            Assert.Equal(0, (int)User("jit1")["Flags"] & 2);
            NearNow(User("jit1")["AccountExpires"], 90);
            Assert.Equal(new[] { "Administrators", "Users" }, GroupsOf("jit1"));
            var noGroup = _agent.Command("EnableJITLocalAccount", new { id = jit1, privilegedGroup = "No Such Group", expirationInMinutes = 90 });
            Assert.Equal("The security group No Such Group does not exist in your directory.", (string)noGroup["Payload"]["Message"]);

            Assert.Equal("SUCCESS", Send("DisableJITLocalAccountMultiGroup", new { id = jitm, privilegedGroup = new[] { "Administrators" } }));
            Assert.Empty(GroupsOf("jitm"));
            Assert.Equal("SUCCESS", Send("EnableJITLocalAccountWithMultiGroup", new { id = jitm, privilegedGroup = new[] { "Administrators", "Backup Operators" }, expirationInMinutes = 30 }));
            Assert.Equal(new[] { "Administrators", "Backup Operators" }, GroupsOf("jitm"));

            Assert.Equal("SUCCESS", Send("DisableJITLocalAccountWithMultiGroupSIDs", new { id = jits, privilegedGroupSIDs = new[] { Administrators } }));
            Assert.Equal(2, (int)User("jits")["Flags"] & 2);
            Assert.Empty(GroupsOf("jits"));
            Assert.Equal("SUCCESS", Send("EnableJITLocalAccountWithMultiGroupSIDs", new { id = jits, privilegedGroupSIDs = new[] { Administrators, BackupOperators }, expirationInMinutes = 30 }));
            Assert.Equal(new[] { "Administrators", "Backup Operators" }, GroupsOf("jits"));

            Assert.Equal("SUCCESS", Send("DeleteJITLocalAccount", new { userId = jit1 }));
            Assert.Null(User("jit1"));
            Assert.Equal($"User '{jit1}' was not found.", (string)_agent.Command("DeleteJITLocalAccount", new { userId = jit1 })["Payload"]["Message"]);
        }

        [Fact]
        public void MultiGroupEnableLeavesTheAccountInExactlyTheRequestedGroups()
        {
            string sid = Create("CreateMultiGroupJITLocalAccountSIDs", "jitsync", "privilegedGroupSIDs", new[] { Administrators, RemoteManagement });

            Assert.Equal("SUCCESS", Send("EnableJITLocalAccountWithMultiGroupSIDs", new { id = sid, privilegedGroupSIDs = new[] { Administrators, BackupOperators, Users }, expirationInMinutes = 30 }));
            Assert.Equal(new[] { "Administrators", "Backup Operators", "Users" }, GroupsOf("jitsync"));

            Assert.Equal("SUCCESS", Send("EnableJITLocalAccountWithMultiGroup", new { id = sid, privilegedGroup = new[] { "Users", "Remote Desktop Users" }, expirationInMinutes = 30 }));
            Assert.Equal(new[] { "Remote Desktop Users", "Users" }, GroupsOf("jitsync"));
        }

        [Fact]
        public void DisableLocksTheUsersSessionAndDeleteLogsOffAndDeletesTheProfile()
        {
            string jdoe = LocalJobsTests.Machine + "1001";
            Assert.Equal("SUCCESS", Send("DisableJITLocalAccount", new { id = jdoe, privilegedGroup = "Remote Desktop Users" }));
            var sessions = _agent.Model()["Sessions"];
            Assert.True((bool)sessions.First(s => (int)s["Id"] == 2)["Locked"]);
            Assert.False((bool)sessions.First(s => (int)s["Id"] == 1)["Locked"]);

            Assert.Equal("SUCCESS", Send("DeleteJITLocalAccount", new { userId = jdoe }));
            var model = _agent.Model();
            Assert.Equal(new[] { 1 }, model["Sessions"].Select(s => (int)s["Id"]));
            Assert.Equal(new[] { "C:\\Users\\alice", "C:\\Users\\olduser" }, model["Profiles"].Select(p => (string)p["LocalPath"]));
            Assert.Null(User("jdoe"));
        }
    }
}
