using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.DirectoryServices;
using System.Security.AccessControl;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telmevo.Tests
{
    public class ADServerAgent : AgentHost
    {
        public ADServerAgent() : base("AD Server")
        {
            // The role puts the agent on a domain controller: the host model's DC is then this machine.
            EditModel(m => m["Domain"]["DcName"] = System.Environment.MachineName);
        }

        /// <summary>Changes the host model's file under the model's own lock; the agent reloads it.</summary>
        public void EditModel(Action<JObject> edit)
        {
            WaitFor(() => File.Exists(ModelFile), 60);
            using (var gate = new FileStream(ModelFile + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                WaitFor(() => { try { gate.Lock(0, 1); return true; } catch (IOException) { return false; } }, 10);
                var model = Model();
                edit(model);
                File.WriteAllText(ModelFile, model.ToString());
            }
        }

        /// <summary>A domain object of the model by its sAMAccountName (null when there is none).</summary>
        public JToken Account(string sam) => Model()["Domain"]["Objects"].FirstOrDefault(o => (string)o["A"]["sAMAccountName"]?[0] == sam);

        public string Id(string sam) => new Guid(Convert.FromBase64String((string)Account(sam)["A"]["objectGUID"][0])).ToString();

        public long Attr(string sam, string name) => (long?)Account(sam)["A"][name]?[0] ?? 0;

        public List<string> GroupsOf(string sam)
        {
            var dn = (string)Account(sam)["Dn"];
            return Model()["Domain"]["Objects"].Where(o => o["A"]["member"]?.Any(m => (string)m == dn) == true).Select(o => (string)o["A"]["sAMAccountName"][0]).ToList();
        }

        public bool Logged(string text) => Directory.GetFiles(Path.Combine(EventLogDir, "Telmevo Events")).Any(f => File.ReadAllText(f).Contains(text));
    }

    /// <summary>The Active Directory jobs (queries, account actions, just-in-time accounts, AD Connect sync) through the running agent, and the rules they rest on.</summary>
    public class ADJobsTests : IClassFixture<ADServerAgent>
    {
        private const string JitOU = "OU=Just In Time Accounts,DC=corp,DC=example,DC=com";
        private readonly ADServerAgent _agent;

        public ADJobsTests(ADServerAgent agent)
        {
            _agent = agent;
        }

        private JToken Ok(string command, object parameters = null)
        {
            var reply = _agent.Command(command, parameters);
            Assert.True((string)reply["Status"] == "SUCCESS", command + ": " + reply);
            return reply["Payload"];
        }

        private JToken Fails(string command, object parameters)
        {
            var reply = _agent.Command(command, parameters);
            Assert.True((string)reply["Status"] == "ERROR", command + ": " + reply);
            return reply["Payload"];
        }

        private static List<string> Sams(JToken users) => users.Select(u => (string)u["SamAccountName"]).ToList();

        private static void Near(DateTime expected, DateTime actual) => Assert.InRange((actual.ToUniversalTime() - expected).TotalMinutes, -2, 2);

        [Fact]
        public void QueriesListTheDomainsUsersUnitsGroupsAndPolicy()
        {
            var seeded = new[] { "Administrator", "alice", "bob", "carol", "dave", "erin", "frank", "grace", "henry", "svc_sql" };
            var all = Sams(Ok("GetSyncedUsers", new { calculateProperties = true })["Values"]);
            Assert.Equal(seeded, all.Where(seeded.Contains));
            Assert.DoesNotContain("Guest", all);
            Assert.DoesNotContain("krbtgt", all);

            var dave = Ok("GetUser", new { userId = _agent.Id("dave"), calculateProperties = true })["Values"];
            Assert.Equal("Corp/IT/", (string)dave["OrganizationalUnit"]);
            Assert.Equal("dave@example.com", (string)dave["Email"]);
            Assert.InRange((long)dave["RemainingSecondsToExpire"], 3 * 86400, 4 * 86400);
            var erin = Ok("GetUser", new { userId = _agent.Id("erin"), calculateProperties = true })["Values"];
            Assert.True((bool)erin["UserCannotChangePassword"] && (bool)erin["PasswordNeverExpires"]);
            Assert.True((bool)Ok("GetUser", new { userId = _agent.Id("henry"), calculateProperties = true })["Values"]["IsExpired"]);
            Assert.Equal(JTokenType.Null, Ok("GetUser", new { userId = Guid.NewGuid().ToString() })["Values"].Type);

            var expiring = Ok("GetUsersByDaysToExpire", new { intervalDays = 10 })["Values"]["Users"];
            Assert.Equal(_agent.Id("dave"), (string)expiring.Single()["Id"]);
            Assert.Equal(4, (int)expiring.Single()["RemainingDays"]);
            Assert.Empty(Ok("GetUsersByDaysToExpire", new { intervalDays = 3 })["Values"]["Users"]);

            var units = Ok("GetOrgUnits")["Values"].ToDictionary(u => (string)u["Name"], u => (int)u["TotalUsers"]);
            Assert.Equal(3, units["Corp/Sales/"]);
            Assert.Equal(2, units["Users/"]);
            Assert.Equal(1, units["Service Accounts/"]);
            Assert.False(units.ContainsKey("Domain Controllers/"));

            var allGroups = Ok("GetSecurityGroups", new { isAdmin = true })["Values"].Select(g => (string)g["Name"]).ToList();
            Assert.Contains("Domain Admins", allGroups);
            Assert.Contains("Administrators", allGroups);
            var ownGroups = Ok("GetSecurityGroups", new { isAdmin = false })["Values"];
            Assert.Equal(new[] { "Sales Team", "IT Admins", "Helpdesk", "All Staff" }, ownGroups.Select(g => (string)g["Name"]));
            Assert.Equal("CN=Sales Team,OU=Sales,OU=Corp,DC=corp,DC=example,DC=com", (string)ownGroups[0]["Path"]);

            var policy = Ok("GetPwdPolicies")["Values"];
            Assert.Equal("corp.example.com", (string)policy["domainName"]);
            Assert.Equal("42.00:00:00", (string)policy["pwdPolicy"]["MaxPasswordAge"]);
            Assert.Equal("00:30:00", (string)policy["pwdPolicy"]["LockoutDuration"]);
        }

        [Fact]
        public void AccountActionsChangePasswordsUnlockEnableLockAndSetThePolicy()
        {
            long before = _agent.Attr("alice", "pwdLastSet");
            Ok("ChangePwd", new { userId = _agent.Id("alice"), newPassword = "Kq8#vTz3mRw" });
            Assert.True(_agent.Attr("alice", "pwdLastSet") > before);
            var missing = Guid.NewGuid().ToString();
            Assert.Equal($"User '{missing}' was not found.", (string)Fails("ChangePwd", new { userId = missing, newPassword = "Kq8#vTz3mRw" })["Message"]);

            var resets = Ok("ChangeMultiPwdByAdmin", new
            {
                resetType = "BY_ADMIN",
                passwords = new object[]
                {
                    new { userId = _agent.Id("bob"), password = "Reset#B0b2024", mustChangePasswordAtNextLogon = true },
                    new { userId = _agent.Id("carol"), password = "" },
                    new { userId = missing, password = "Reset#X2024" }
                }
            })["Updates"];
            Assert.Equal("bob", (string)resets["succeded"].Single()["username"]);
            Assert.Equal(0, _agent.Attr("bob", "pwdLastSet"));
            Assert.Equal(new[] { 500, 404 }, resets["errors"].Select(e => (int)e["statusCode"]));
            Assert.Equal("Password length or other password policy error", (string)resets["errors"][0]["message"]);
            var types = new Dictionary<string, string>
            {
                ["BY_ADMIN"] = "Web Dashboard manual password reset", ["PASSWORD_ROTATION"] = "On-demand Password Rotation",
                ["SCHEDULED_PASSWORD_ROTATION"] = "Scheduled Password Rotation", ["ENABLE_JIT_ACCOUNT"] = "Enable JIT Account password reset",
                ["EXPIRE_JIT_ACCOUNT"] = "Expire JIT Account password reset ", ["BY_END_USER"] = "End User password reset",
                ["BY_PASSWORD_FILTER"] = "PasswordFilter password reset", ["BY_ITGLUE_WEBHOOK"] = "IT GLUE password reset"
            };
            int n = 0;
            foreach (var type in types)
            {
                var passwords = new[] { new { userId = _agent.Id("svc_sql"), password = "Rot#Pass" + n++ + "xyz" } };
                Assert.Equal("svc_sql", (string)Ok("ChangeMultiPwdByAdmin", new { resetType = type.Key, passwords })["Updates"]["succeded"].Single()["username"]);
                Assert.True(_agent.Logged(type.Value + " - Success\n\nUsername: svc_sql"), type.Key);
            }
            before = _agent.Attr("svc_sql", "pwdLastSet");
            var refused = Fails("ChangeMultiPwdByAdmin", new { resetType = "BY_ROBOT", passwords = new[] { new { userId = _agent.Id("svc_sql"), password = "Rot#PassNope" } } });
            Assert.Equal("Unkown Password reset", (string)refused["Values"]["error"]);
            Assert.Equal(before, _agent.Attr("svc_sql", "pwdLastSet"));

            Assert.NotEqual(0, _agent.Attr("bob", "lockoutTime"));
            Ok("UnlockUser", new { userId = _agent.Id("bob"), byAdmin = true });
            Assert.Equal(0, _agent.Attr("bob", "lockoutTime"));
            Assert.Contains("was not found", (string)Fails("UnlockUser", new { userId = missing })["Message"]);

            var enabled = Ok("EnableUsers", new { userIds = new[] { _agent.Id("carol"), _agent.Id("alice"), missing }, enabled = true })["Values"]["responses"];
            Assert.Equal(new[] { true, true, false }, new[] { _agent.Id("carol"), _agent.Id("alice"), missing }.Select(id => (bool)enabled.Single(r => (string)r["accountId"] == id)["success"]));
            Assert.Equal(0, _agent.Attr("carol", "userAccountControl") & 2);
            Ok("EnableUsers", new { userIds = new[] { _agent.Id("carol") }, enabled = false });
            Assert.Equal(2, _agent.Attr("carol", "userAccountControl") & 2);

            Ok("LockComputerAd", new { username = "nobody" });
            Assert.DoesNotContain(_agent.Model()["Sessions"], s => (bool)s["Locked"]);
            Ok("LockComputerAd", new { username = "alice" });
            Assert.Equal(new[] { "alice" }, _agent.Model()["Sessions"].Where(s => (bool)s["Locked"]).Select(s => (string)s["UserName"]));

            Ok("UpdatePasswordPolicies", new { minPasswordLength = 10, passwordProperties = "DOMAIN_PASSWORD_COMPLEX", lockoutThreshold = 3, passwordHistoryLength = 5 });
            var policy = Ok("GetPwdPolicies")["Values"]["pwdPolicy"];
            Assert.Equal(new[] { 10, 3, 5 }, new[] { "MinPasswordLength", "LockoutThreshold", "PasswordHistoryLength" }.Select(p => (int)policy[p]));
            Assert.Contains("Unable to update account password policies", (string)Fails("UpdatePasswordPolicies", new { minPasswordLength = 12, passwordProperties = "DOMAIN_PASSWORD_NONE", lockoutThreshold = 3, passwordHistoryLength = 5 })["Message"]);
            Assert.Equal(10, (int)Ok("GetPwdPolicies")["Values"]["pwdPolicy"]["MinPasswordLength"]);
            Ok("UpdatePasswordPolicies", new { minPasswordLength = 8, passwordProperties = "DOMAIN_PASSWORD_COMPLEX", lockoutThreshold = 5, passwordHistoryLength = 24 });

            // No minimum age lets a password change at once, and no complexity is not clear-text storage.
            JToken Domain(JToken m) => m["Domain"]["Objects"].First(o => (string)o["Dn"] == "DC=corp,DC=example,DC=com")["A"];
            var minPwdAge = Domain(_agent.Model())["minPwdAge"];
            _agent.EditModel(m => { Domain(m)["minPwdAge"] = new JArray(0L); Domain(m)["pwdProperties"] = new JArray(0); });
            try
            {
                policy = Ok("GetPwdPolicies")["Values"]["pwdPolicy"];
                Assert.Equal("00:00:00", (string)policy["MinPasswordAge"]);
                Assert.Equal("PasswordPolicyNone", (string)policy["PasswordProperties"]);
            }
            finally
            {
                _agent.EditModel(m => { Domain(m)["minPwdAge"] = minPwdAge; Domain(m)["pwdProperties"] = new JArray(1); });
            }
        }

        [Fact]
        public void JustInTimeAccountsAreCreatedGrantedEnabledReplicatedAndDeleted()
        {
            var created = Ok("CreateJITAccount", new { username = "jitone", password = "Qx7!mLp2wZ", displayName = "First Temp", privilegedGroup = "Domain Admins", expirationInMinutes = 60 })["Values"]["user"];
            Assert.Equal("CN=jitone," + JitOU, (string)created["DistinguishedName"]);
            Assert.True((bool)created["Enabled"] && (bool)created["UserCannotChangePassword"]);
            Near(DateTime.UtcNow.AddMinutes(60), (DateTime)created["AccountExpires"]);
            Assert.Equal(((DateTime)created["LastPasswordSet"]).AddDays(42), (DateTime)created["PasswordExpirationDate"]);
            Assert.Equal(new[] { "Domain Admins" }, _agent.GroupsOf("jitone"));
            Assert.Equal("Account with this username already exists", (string)Fails("CreateJITAccount", new { username = "jitone", password = "Qx7!mLp2wZ", displayName = "First Temp", privilegedGroup = "Domain Admins", expirationInMinutes = 60 })["Message"]);
            Assert.Equal("The security group(s) No Such Group does not exist in your directory. The account could not be created.",
                (string)Fails("CreateJITAccount", new { username = "jitbad", password = "Qx7!mLp2wZ", displayName = "Bad", privilegedGroup = "No Such Group", expirationInMinutes = 60 })["Message"]);
            Assert.Equal("An error occurred trying to create the JIT account", (string)Fails("CreateJITAccount", new { username = "jitempty", password = "", displayName = "Empty", privilegedGroup = "Domain Admins", expirationInMinutes = 60 })["Message"]);
            Assert.Null(_agent.Account("jitbad") ?? _agent.Account("jitempty"));

            Ok("CreateMultiGroupJITADAccount", new { username = "jittwo", password = "Qx7!mLp2wY", displayName = "Second Temp", privilegedGroup = new[] { "Domain Admins", "Backup Operators", "No Such Group" }, expirationInMinutes = 30 });
            Assert.Equal(new[] { "Backup Operators", "Domain Admins" }, _agent.GroupsOf("jittwo").OrderBy(g => g));
            Assert.Equal("The JIT account was not created, the security group(s) Nope1,Nope2 does not exist.",
                (string)Fails("CreateMultiGroupJITADAccount", new { username = "jitnone", password = "Qx7!mLp2wX", displayName = "None", privilegedGroup = new[] { "Nope1", "Nope2" }, expirationInMinutes = 30 })["Message"]);
            Assert.Null(_agent.Account("jitnone"));
            Ok("CreateMultiGroupJITADAccountSIDs", new { username = "jitthree", password = "Qx7!mLp2wW", displayName = "Third Temp", privilegedGroupSIDs = new[] { "S-1-5-21-domain-512", "S-1-5-32-551" }, expirationInMinutes = 30 });
            Assert.Equal(new[] { "Backup Operators", "Domain Admins" }, _agent.GroupsOf("jitthree").OrderBy(g => g));
            Fails("CreateMultiGroupJITADAccountSIDs", new { username = "jitnosid", password = "Qx7!mLp2wV", displayName = "No Sid", privilegedGroupSIDs = new[] { "S-1-5-32-999" }, expirationInMinutes = 30 });
            Assert.Null(_agent.Account("jitnosid"));

            Ok("EnableUsers", new { userIds = new[] { _agent.Id("frank") }, enabled = true, isJit = true, privilegedGroup = "Backup Operators", expirationInMinutes = 60 });
            Assert.Equal("CN=Frank Black," + JitOU, (string)_agent.Account("frank")["Dn"]);
            Assert.Equal(new[] { "Backup Operators" }, _agent.GroupsOf("frank"));
            Near(DateTime.UtcNow.AddMinutes(60), DateTime.FromFileTimeUtc(_agent.Attr("frank", "accountExpires")));
            Fails("EnableUsers", new { userIds = new[] { _agent.Id("frank") }, enabled = true, isJit = true, privilegedGroup = "No Such Group", expirationInMinutes = 60 });

            var missing = Guid.NewGuid().ToString();
            var disabled = Ok("EnableJITADAccountMultiGroup", new { userIds = new[] { _agent.Id("jittwo"), missing }, enabled = false, privilegedGroup = new string[0] })["Values"]["responses"];
            Assert.False((bool)disabled.Single(r => (string)r["accountId"] == missing)["success"]);
            Assert.Equal(2, _agent.Attr("jittwo", "userAccountControl") & 2);
            Assert.Empty(_agent.GroupsOf("jittwo"));
            Ok("EnableJITADAccountMultiGroup", new { userIds = new[] { _agent.Id("jittwo") }, enabled = true, privilegedGroup = new[] { "Account Operators" }, expirationInMinutes = 120 });
            Assert.Equal(0, _agent.Attr("jittwo", "userAccountControl") & 2);
            Assert.Equal(new[] { "Account Operators" }, _agent.GroupsOf("jittwo"));
            Near(DateTime.UtcNow.AddMinutes(120), DateTime.FromFileTimeUtc(_agent.Attr("jittwo", "accountExpires")));

            Ok("EnableJITADAccountMultiGroupSIDs", new { userIds = new[] { _agent.Id("jitthree") }, enabled = false, privilegedGroupSIDs = new string[0] });
            Assert.Equal(2, _agent.Attr("jitthree", "userAccountControl") & 2);
            Assert.Empty(_agent.GroupsOf("jitthree"));
            Ok("EnableJITADAccountMultiGroupSIDs", new { userIds = new[] { _agent.Id("henry") }, enabled = true, privilegedGroupSIDs = new[] { "S-1-5-32-551" }, expirationInMinutes = 60 });
            Assert.Equal("CN=Henry Ward," + JitOU, (string)_agent.Account("henry")["Dn"]);
            Assert.Equal(new[] { "Backup Operators" }, _agent.GroupsOf("henry"));
            Ok("EnableJITADAccountMultiGroupSIDs", new { userIds = new[] { _agent.Id("jitthree") }, enabled = true, privilegedGroupSIDs = new[] { "S-1-5-21-domain-512" }, expirationInMinutes = 120 });
            Assert.Equal(new[] { "Domain Admins" }, _agent.GroupsOf("jitthree"));

            Ok("ReplicateAccountFromServer", new { samAccountName = "jitone", sourceServer = "DC01" });
            Assert.StartsWith("Error: Unable to contact the server", (string)Fails("ReplicateAccountFromServer", new { samAccountName = "jitone", sourceServer = "DC99" })["Message"]);
            Assert.StartsWith("Error: Cannot find an object", (string)Fails("ReplicateAccountFromServer", new { samAccountName = "nobody", sourceServer = "DC01" })["Message"]);

            var id = _agent.Id("jitone");
            Assert.Equal($"JIT account: {id} has successfully been removed from Active Directory!", (string)Ok("DeleteJITAccount", new { userId = id })["Message"]);
            Assert.Null(_agent.Account("jitone"));
            Fails("DeleteJITAccount", new { userId = missing });
        }

        [Fact]
        public void ADConnectSyncRunsOnlyWithAdConnectRunningAndReportsABusyCycleAsAnError()
        {
            Ok("LaunchADConnectSync");
            Assert.Equal(0, (int)_agent.Model()["AdSync"]["Cycles"]);

            var exe = Path.Combine(_agent.Folder, "miiserver");
            File.Copy("/bin/sleep", exe, true);
            using (var miiserver = Process.Start(exe, "600"))
            {
                try
                {
                    _agent.EditModel(m =>
                    {
                        var service = m["Services"].First(s => (string)s["Name"] == "ADSync");
                        service["Running"] = true;
                        service["ProcessId"] = miiserver.Id;
                    });
                    Ok("LaunchADConnectSync");
                    Assert.Equal(1, (int)_agent.Model()["AdSync"]["Cycles"]);
                    Fails("LaunchADConnectSync", null);
                    Assert.Equal(1, (int)_agent.Model()["AdSync"]["Cycles"]);
                    Assert.True(_agent.Logged("AD Connect sync failed: Sync is running right now"));
                }
                finally
                {
                    miiserver.Kill();
                }
            }
        }

        [Fact]
        public void UserFiltersSelectByIdTextUnitAndDirectGroupAndTheConfiguredFilesNarrowThem()
        {
            string alice = _agent.Id("alice"), bob = _agent.Id("bob"), carol = _agent.Id("carol"), dave = _agent.Id("dave");
            Assert.Equal(new[] { "alice", "dave", "grace" }, Sams(Ok("GetSyncedUsers", new { filterText = "al", forceIncludeIds = new[] { dave } })["Values"]));
            Assert.Empty(Ok("GetSyncedUsers", new { filterText = "*" })["Values"]);
            Assert.Equal(new[] { "alice", "carol" }, Sams(Ok("GetUnsyncedUsers", new { includedIds = new[] { alice, bob, carol }, excludedIds = new[] { bob } })["Values"]));
            Assert.Equal(new[] { "alice", "bob", "carol" }, Sams(Ok("GetUnsyncedUsers", new { ous = new[] { "Corp/Sales/" } })["Values"]));
            Assert.Equal(new[] { "alice", "bob", "carol", "dave" }, Sams(Ok("GetSyncedUsers", new { securityGroups = new[] { "Sales Team", "IT Admins" } })["Values"]));
            const string opsDn = "CN=Ops (EU),OU=IT,OU=Corp,DC=corp,DC=example,DC=com";
            _agent.EditModel(m =>
            {
                var group = m["Domain"]["Objects"].First(o => (string)o["A"]["sAMAccountName"]?[0] == "IT Admins").DeepClone();
                group["Dn"] = opsDn;
                foreach (var name in new[] { "cn", "name", "sAMAccountName" })
                    group["A"][name] = new JArray("Ops (EU)");
                group["A"]["objectGUID"] = new JArray(Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
                group["A"]["member"] = new JArray((string)_agent.Account("dave")["Dn"]);
                ((JArray)m["Domain"]["Objects"]).Add(group);
            });
            try
            {
                Assert.Equal(new[] { "dave" }, Sams(Ok("GetSyncedUsers", new { securityGroups = new[] { "Ops (EU)" } })["Values"]));
            }
            finally
            {
                _agent.EditModel(m => m["Domain"]["Objects"].First(o => (string)o["Dn"] == opsDn).Remove());
            }

            var ouFile = Path.Combine(Core.Constants.Constants.AppDataSystemProfile, "OrganizationalUnits.txt");
            var groupFile = Path.Combine(Core.Constants.Constants.AppDataSystemProfile, "SecurityGroups.txt");
            try
            {
                File.WriteAllText(ouFile, "Corp/Sales\n");
                File.WriteAllText(groupFile, "Sales Team\n");
                Assert.Equal(new[] { "Corp/Sales/" }, Ok("GetOrgUnits")["Values"].Select(u => (string)u["Name"]));
                Assert.Empty(Ok("GetUnsyncedUsers", new { ous = new[] { "Corp/IT/" } })["Values"]);
                Assert.Equal(new[] { "Sales Team" }, Ok("GetSecurityGroups", new { isAdmin = false })["Values"].Select(g => (string)g["Name"]));
                var adminView = Ok("GetSecurityGroups", new { isAdmin = true })["Values"].Select(g => (string)g["Name"]).ToList();
                Assert.Contains("Sales Team", adminView);
                Assert.Contains("Domain Admins", adminView);
                Assert.DoesNotContain("IT Admins", adminView);
            }
            finally
            {
                File.Delete(ouFile);
                File.Delete(groupFile);
            }
        }

        [Fact]
        public void TheJitUnitIsCreatedProtectedFromDeletionAndKeptOutOfUnitLists()
        {
            Ok("CreateJITAccount", new { username = "jitunit", password = "Qx7!mLp2wU", displayName = "Unit Temp", privilegedGroup = "Backup Operators", expirationInMinutes = 60 });

            Assert.DoesNotContain(Ok("GetOrgUnits")["Values"], u => ((string)u["OriginalName"]).Contains("Just In Time"));
            Assert.Empty(Ok("GetUnsyncedUsers", new { ous = new[] { "Just In Time Accounts/" } })["Values"]);
            Assert.Contains("jitunit", Sams(Ok("GetSyncedUsers", new { filterText = "jitunit" })["Values"]));
            var ouFile = Path.Combine(Core.Constants.Constants.AppDataSystemProfile, "OrganizationalUnits.txt");
            try
            {
                // An OU file that leaves out the unit does not hide it from the next creation.
                File.WriteAllText(ouFile, "Corp/Sales\n");
                Ok("CreateJITAccount", new { username = "jitunit2", password = "Qx7!mLp2wT", displayName = "Unit Temp 2", privilegedGroup = "Backup Operators", expirationInMinutes = 60 });
            }
            finally
            {
                File.Delete(ouFile);
            }

            var objects = _agent.Model()["Domain"]["Objects"];
            bool Denies(string dn, ActiveDirectoryRights rights)
            {
                var sd = new RawSecurityDescriptor(Convert.FromBase64String((string)objects.First(o => (string)o["Dn"] == dn)["A"]["nTSecurityDescriptor"][0]), 0);
                return sd.DiscretionaryAcl.OfType<CommonAce>().Any(a => a.AceQualifier == AceQualifier.AccessDenied && a.SecurityIdentifier.Value == "S-1-1-0" && (a.AccessMask & (int)rights) == (int)rights);
            }
            Assert.True(Denies(JitOU, ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree));
            Assert.True(Denies("DC=corp,DC=example,DC=com", ActiveDirectoryRights.DeleteChild));
        }

        [Fact]
        public void PasswordChangesKeepToTheDomainPolicyAndOnlyTheUsersOwnChangeChecksHistory()
        {
            var grace = _agent.Id("grace");
            foreach (var rejected in new[] { "Hall#2024xyz", "Ab1!x", "Users#Pass08" })
            {
                var message = (string)Fails("ChangePwd", new { userId = grace, newPassword = rejected })["Message"];
                Assert.Contains("Password could not be changed. Update pwd result: ConstraintViolation", message);
                Assert.Contains("0000052D", message);
            }
            Ok("ChangePwd", new { userId = grace, newPassword = "Mv4$kPw9qZ" });
            var reset = Ok("ChangeMultiPwdByAdmin", new { resetType = "BY_ADMIN", passwords = new[] { new { userId = grace, password = "Users#Pass08" } } })["Updates"];
            Assert.Equal("grace", (string)reset["succeded"].Single()["username"]);
        }
    }
}
