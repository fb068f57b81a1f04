/*
 * Builds LDAP filter strings for directory searches, turns search results or UserPrincipal objects
 * into ADUserInfo records, parses distinguished names into common names and organizational units,
 * and changes passwords over a raw LDAP connection. GetUsersFilter composes its filter from small
 * helpers that each return an empty string when their input is absent, so the pieces can be
 * concatenated inside one AND clause. ParseLDAPUser reads the attributes that BuildUserSearcher
 * requests, and ParseLDAPUserUsersWillExpire pairs with BuildUserSearcherUsersNextToExpire in the
 * same way. Password changes run from ChangePasswordByUser to ChangePasswordWithHistory to
 * TranslateEx, which turns any failure into a PasswordException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using Core.ADService.Models;
using System.DirectoryServices.AccountManagement;
using Core.Configuration;
using Core.DomainService.Models;
using System.IO;
using System.Text.RegularExpressions;
using Core.BaseException.Exceptions;
using Core.User.Common.Models;
using System.DirectoryServices.Protocols;
using Core.User.Common;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Security.Principal;
using System.ComponentModel;

namespace Core.ADService.Utils
{
    public class ADUtils
    {
        /// <summary>
        /// 65536, the same userAccountControl bit that ACCOUNT_CONTROL_AVOID_USER_DONT_EXPIRE
        /// tests.
        /// </summary>
        private const Int32 UF_DONT_EXPIRE_PASSWD = 0x00010000;
        /// <summary>
        /// Older OID of the password policy hints control, sent only when the server's RootDSE does
        /// not list LDAP_SERVER_POLICY_HINTS_OID among its supported controls.
        /// </summary>
        private const string LDAP_SERVER_POLICY_HINTS_DEPRECATED_OID = "1.2.840.113556.1.4.2066";
        private const string LDAP_SERVER_POLICY_HINTS_OID = "1.2.840.113556.1.4.2239";
        /// <summary>
        /// Uses the bitwise-AND matching rule to drop accounts whose userAccountControl has the
        /// 65536 bit set, so only accounts whose password can expire remain.
        /// </summary>
        private const string ACCOUNT_CONTROL_AVOID_USER_DONT_EXPIRE = "(!userAccountControl:1.2.840.113556.1.4.803:=65536)";
        /// <summary>
        /// Same bitwise-AND rule on bit value 2, the account-disabled flag, so entries that pass
        /// this clause are enabled accounts.
        /// </summary>
        private const string ACCOUNT_CONTROL_AVOID_USER_ENABLED = "(!userAccountControl:1.2.840.113556.1.4.803:=2)";
        private const string GET_GROUPS_QUERY = "(&(objectClass=group))";
        private const string GET_MSA_QUERY = "(&(|(objectClass=msDS-GroupManagedServiceAccount)(objectClass=msDS-ManagedServiceAccount)))";
        /// <summary>
        /// Matches every organizational unit object plus the default CN=Users container, which is
        /// not an OU but still holds users.
        /// </summary>
        public const string ORGANIZATIONAL_UNITS_QUERY = "(|(&(objectCategory=organizationalUnit)(objectClass=organizationalUnit))(&(CN=Users)(objectCategory=container)(objectclass=container)))";
        
        
        /// <summary>
        /// A new array is built on each read, so a caller changing the list returned by
        /// GetExcludedUserList does not alter the filter built by GetExcludedUserFilter.
        /// </summary>
        private string[] EXCLUDED_USERS 
        {
            get
            {
                return new string[] { "Guest", "krbtgt" };
            }
        }

        /// <summary>
        /// Throws only when not a single id parses as a GUID; if some parse, the unparseable ones
        /// are dropped silently by GetIncludedIdsFilter. A null list throws from the foreach in
        /// ParseStringGUIDs.
        /// </summary>
        public string GetLdapFilterByIds(IEnumerable<string> guids)
        {
            if (!ParseStringGUIDs(guids).Any())
            {
                throw new ADServiceInvalidIdsException("Invalid guids");
            }

            string idsFilter = GetIncludedIdsFilter(guids);
            return $"(&(objectClass=user)(objectCategory=person){idsFilter})";
        }

        /// <summary>
        /// Never returns an empty array: a null path, an empty file or any read failure all give a
        /// one-element array holding an empty string. GetSecurityGroupFilter treats a list
        /// containing an empty string as no list, so this result falls back to the all-groups
        /// filter there.
        /// </summary>
        public string[] GetListFromFile(string filePath)
        {
            try
            {
                string[] lines = filePath != null ? File.ReadAllLines(filePath) : new string[] {""};

                lines = lines.Count() > 0 ? lines : new string[] {""};

                return lines;
            }
            catch
            {
                return new string[] { "" };
            }
        }

        public string GetOrganizationalUnitFilter(IEnumerable<string> ousList = null)
        {
            return $"{ORGANIZATIONAL_UNITS_QUERY}";
        }

        /// <summary>
        /// Every helper returns an empty string when its input is null or empty, so absent criteria
        /// simply vanish from the AND. forceIncludeIds only take effect inside the text filter:
        /// with filterText "ann" and one forced id the text clause becomes
        /// (|(cn=*ann*)(samaccountname=*ann*)(|(objectGuid=...))), letting that user match without
        /// the text; with empty filterText the forced ids are dropped entirely. Forced ids still
        /// have to pass the included, excluded and group clauses.
        /// </summary>
        public string GetUsersFilter(IEnumerable<string> includedIds = null, IEnumerable<string> excludedIds = null, string filterText = "", IEnumerable<string> forceIncludeIds = null,IEnumerable<string> includedSecurityGroupsPath = null)
        {
            string excludedFilter = GetExcludedFilter(excludedIds);
            string includedFilter = GetIncludedIdsFilter(includedIds);
            string forceIdFilter = GetIncludedIdsFilter(forceIncludeIds);
            string textFilter = GetTextFilter(filterText, forceIdFilter);
            string securityGroupsFilter = GetSecurityGroupsFilter(includedSecurityGroupsPath);
            // Always adds the clauses that keep Guest and krbtgt out of user results.
            string excludedUsersFilter = GetExcludedUserFilter();

            return $"(&(objectClass=user)(objectCategory=person){includedFilter}{excludedFilter}{securityGroupsFilter}{textFilter}{excludedUsersFilter})";
        }

        /// <summary>
        /// Enabled users whose password is allowed to expire.
        /// </summary>
        public string GetUsersNextToExpireFilter()
        {
            return $"(&(objectCategory=person)(objectClass=user){ACCOUNT_CONTROL_AVOID_USER_DONT_EXPIRE}{ACCOUNT_CONTROL_AVOID_USER_ENABLED})";
        }

        /// <summary>
        /// Falls back to the all-groups query when the list is null, empty or contains an empty
        /// string. Otherwise, unless excludeDefaultSecurityGroups is true,
        /// Constants.PrivilegedSecurityGroups are added to the names, giving
        /// (&amp;(objectClass=group)(|(cn=a)(cn=b)...)). If every name is blank, ConcatSGs returns
        /// an empty string and the filter becomes (&amp;(objectClass=group)), which again matches
        /// all groups.
        /// </summary>
        public string GetSecurityGroupFilter(IEnumerable<string> securityGroupsList = null, bool excludeDefaultSecurityGroups = false)
        {
            string filter = $"{GET_GROUPS_QUERY}";

            if (securityGroupsList != null && securityGroupsList.Count() > 0 && !securityGroupsList.Contains(""))
            {
                if (!excludeDefaultSecurityGroups)
                {
                    securityGroupsList = securityGroupsList.Concat(Core.Configuration.Constants.PrivilegedSecurityGroups);
                }
                string securityGroups = ConcatSGs(securityGroupsList);
                filter = $"(&(objectClass=group){securityGroups})";
            }

            return filter;
        }

        public string GetMSAFilter()
        {
            return $"{GET_MSA_QUERY}";
        }

        /// <summary>
        /// Converts the expiry to local time (ToLocalTime takes an Unspecified kind as UTC),
        /// subtracts now and rounds the days up: 1.2 days left gives 2, half a day past gives 0,
        /// 1.5 days past gives -1. A null date leaves ts null, and ts.Value then throws
        /// InvalidOperationException.
        /// </summary>
        public int GetRemainingDaysToExpire(DateTime? passwordExpirationDate)
        {
            DateTime today = DateTime.Now;
            TimeSpan? ts = passwordExpirationDate?.ToLocalTime() - today;

            return (int)Math.Ceiling(ts.Value.TotalDays);
        }

        /// <summary>
        /// Maps each display name to OriginalName using the first existing unit whose Name equals
        /// the target exactly, case included. Names with no match are skipped, so the result can be
        /// shorter than the input; repeated targets give repeated entries, in input order.
        /// </summary>
        public List<string> GetOriginalOrganizationalUnitName(IEnumerable<string> organizationalUnits, IEnumerable<OrganizatinalUnit> existingOrganizationalUnits)
        {
            var result = new List<string>();

            foreach (var targetOU in organizationalUnits)
            {
                var firstOuFound = existingOrganizationalUnits.FirstOrDefault(ou => ou.Name.Equals(targetOU));
                if (firstOuFound != null)
                {
                    result.Add(firstOuFound.OriginalName);
                }
            }

            return result;
        }

        /// <summary>
        /// Cuts the DN at the first ",DC=", then at the first ",OU=", then at the first ",CN=",
        /// leaving only the leading component. For "CN=Ann,CN=Users,DC=x,DC=y" the steps give
        /// "CN=Ann,CN=Users", the same again, then "CN=Ann", and the method returns "Ann". The
        /// splits are case-sensitive, and a DN whose first component is not CN= (such as
        /// "OU=Sales,DC=x") throws.
        /// </summary>
        public string GetCNFromDistinguishedName(string distinguishedName)
        {
            string trimmedDistinguishedName = distinguishedName.Split(new string[] { ",DC=" }, StringSplitOptions.None)[0];

            trimmedDistinguishedName = trimmedDistinguishedName.Split(new string[] { ",OU=" }, StringSplitOptions.None)[0];

            string result = trimmedDistinguishedName.Split(new string[] { ",CN=" }, StringSplitOptions.None)[0];

            if (!Regex.IsMatch(result, @"^CN="))
            {
                throw new Exception(string.Format("Unable to parse distinguishedName for commonName ({0})", distinguishedName));
            }

            return Regex.Replace(result, @"^CN=", string.Empty);
        }

        /// <summary>
        /// Removes the first "CN=&lt;name&gt;," from the DN and returns the rest, parents and
        /// domain included: "CN=Ann,OU=Sales,DC=x" gives "OU=Sales,DC=x". The DN must contain that
        /// text followed by a comma; otherwise IndexOf returns -1 and Remove throws
        /// ArgumentOutOfRangeException. The Insert of an empty string leaves the text unchanged.
        /// </summary>
        public string GetUserOrganizationalUnit(string distinguishedName)
        {
            string commonName = GetCNFromDistinguishedName(distinguishedName);

            string removeableString = String.Format("CN={0},", commonName);

            int index = distinguishedName.IndexOf(removeableString);

            return distinguishedName.Remove(index, removeableString.Length).Insert(index, "");
        }

        public string GetOrganizationalUnitPath(string ou, string domain)
        {
            return $"LDAP://{domain}/{ou}";
        }

        /// <summary>
        /// Writes the 16 bytes of Guid.ToByteArray, whose first three fields are little-endian just
        /// as AD stores objectGuid, each as a backslash and two hex digits. The 48-character result
        /// is the escaped binary form an LDAP filter needs to compare objectGuid.
        /// </summary>
        public string ParseToADGuid(Guid guid)
        {
            byte[] bytes = guid.ToByteArray();
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                result.Append("\\" + bytes[i].ToString("X2"));
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns the Path of each known group whose Name exactly equals a requested name, in the
        /// order of currentSecurityGroups; requested names that match no group add nothing.
        /// </summary>
        public List<string> GetSecurityGroupsMatchedPath(IEnumerable<string> securityGroups, IEnumerable<SecurityGroup> currentSecurityGroups)
        {
            List<string> securityGroupsPath = new List<string>();

            foreach (var securityGroup in currentSecurityGroups)
            {
                if (securityGroups.Any(s => s == securityGroup.Name))
                {
                    securityGroupsPath.Add(securityGroup.Path);
                }
            }

            return securityGroupsPath;
        }

        /// <summary>
        /// ParseLDAPUser reads its values from these attributes, so any attribute it starts reading
        /// must be added here. ntSecurityDescriptor feeds the cannot-change-password check and
        /// lockouttime the lock check.
        /// </summary>
        public DirectorySearcher BuildUserSearcher(DirectoryEntry de)
        {
            return new DirectorySearcher(de)
            {
                PropertiesToLoad =
                {
                    "objectGuid",
                    "mail",
                    "givenname",
                    "sn",
                    "userPrincipalName",
                    "distinguishedName",
                    "samaccountname",
                    "displayname",
                    "givenname",
                    "telephonenumber",
                    "mobile",
                    "useraccountcontrol",
                    "accountexpires",
                    "pwdlastset",
                    "ntSecurityDescriptor",
                    "lockouttime"
                }
            };
        }

        /// <summary>
        /// Smaller attribute set for the expiry scan; ParseLDAPUserUsersWillExpire reads objectGuid
        /// and pwdlastset from it.
        /// </summary>
        public DirectorySearcher BuildUserSearcherUsersNextToExpire(DirectoryEntry de)
        {
            return new DirectorySearcher(de)
            {
                PropertiesToLoad =
                {
                    "objectGuid",
                    "useraccountcontrol",
                    "accountexpires",
                    "pwdlastset",
                }
            };
        }

        /// <summary>
        /// Fills only Id and PasswordExpirationDate; every other field keeps its type default
        /// (null, false or 0).
        /// </summary>
        public IQPUser ParseLDAPUserUsersWillExpire(SearchResult sr, CurrentDomainPolicy currentDomain)
        {
            ADUserUtils utils = new ADUserUtils();

            Guid objectGuid = sr.GetGuid();

            string lastPasswordSet = sr.GetPropertyValue("pwdlastset");

            DateTime? passwordExpirationDate = utils.GetPasswordExpirationDate(lastPasswordSet, currentDomain);

            return new ADUserInfo { Id = objectGuid.ToString(), PasswordExpirationDate = passwordExpirationDate};
        }

        /// <summary>
        /// Builds a full ADUserInfo from a search made with BuildUserSearcher. Identity, contact,
        /// lock, enabled and account-expiry values are always read; the password fields and the
        /// security-descriptor check run only when calculateProperties is true, and otherwise stay
        /// false, null or 0. Returns null when no organizational unit can be derived from the DN.
        /// cannotChangePasswordCache is handed to GetCannotChangePassword unchanged.
        /// </summary>
        public IQPUser ParseLDAPUser(SearchResult sr, CurrentDomainPolicy currentDomain, bool calculateProperties = true, Dictionary<string, bool> cannotChangePasswordCache = null)
        {
            ADUserUtils utils = new ADUserUtils();

            Guid objectGuid = sr.GetGuid();

            string samAccountName = sr.GetPropertyValue("samaccountname");

            string userPrincipalName = sr.GetPropertyValue("userPrincipalName");

            string distinguishedName = sr.GetPropertyValue("distinguishedname");

            // Names default to an empty string, while mail, phone and mobile may stay null.
            string givenName = sr.GetPropertyValue("givenname") ?? string.Empty;

            string surname = sr.GetPropertyValue("sn") ?? string.Empty;

            string email = sr.GetPropertyValue("mail");

            string displayName = sr.GetPropertyValue("displayname") ?? string.Empty;

            string phoneNumber = sr.GetPropertyValue("telephonenumber");

            string Mobile = sr.GetPropertyValue("mobile");

            bool isExpired = false;

            // Starts at 0 rather than null, so a result built with calculateProperties false
            // reports 0 seconds.
            long? remainingSecondsToExpire = 0;

            bool passwordNeverExpires = false;

            DateTime? passwordExpirationDate = null;

            bool userMustChangePassword = false;

            bool userCannotChangePassword = false;

            bool enabled = true;

            bool isLocked = false;

            DateTime? accountExpires = null;

            DateTime? lastPasswordSet = null;

            string organizationalUnit = utils.GetParsedOrganizationalUnit(distinguishedName);

            // Callers receive null for such users and must skip them.
            if (organizationalUnit == null)
            {
                return null;
            }

            string strAccountExpires = sr.GetPropertyValue("accountexpires");

            accountExpires = utils.GetAccountExpires(strAccountExpires);

            string lockOutTime = sr.GetPropertyValue("lockouttime");

            isLocked = utils.GetIsLocked(lockOutTime, currentDomain);

            string userAccountControl = sr.GetPropertyValue("useraccountcontrol");

            // The parsed flags are shared by the enabled check here and by the never-expires and
            // must-change checks below.
            int? userAccountControlInt = utils.GetAccountControl(userAccountControl);

            enabled = utils.GetIsEnabled(userAccountControlInt);

            if (calculateProperties)
            {
                string convertedLastPasswordSet = sr.GetPropertyValue("pwdlastset");

                passwordNeverExpires = utils.GetPasswordNeverExpires(userAccountControlInt);
                // The expiry date is computed before the expired flag and the remaining seconds
                // because both are derived from it.
                passwordExpirationDate = utils.GetPasswordExpirationDate(convertedLastPasswordSet, currentDomain);
                isExpired = utils.GetIsPasswordExpired(passwordNeverExpires, passwordExpirationDate);
                userMustChangePassword = utils.GetUserMustChangePassword(convertedLastPasswordSet, userAccountControlInt);
                remainingSecondsToExpire = utils.GetRemainingSecondsToExpire(passwordExpirationDate);
                lastPasswordSet = utils.GetLastPasswordSet(convertedLastPasswordSet);

                // Read without string parsing because the descriptor is binary.
                object UserSecurityDescriptor = sr.GetPropertyValueWithoutParse("ntSecurityDescriptor");

                userCannotChangePassword = utils.GetCannotChangePassword(UserSecurityDescriptor,cannotChangePasswordCache);
            }

            return new ADUserInfo
            {
                Id = objectGuid.ToString(),
                SamAccountName = samAccountName,
                AccountExpires = accountExpires,
                IsLocked = isLocked,
                Enabled = enabled,
                IsExpired = isExpired,
                Email = email,
                UserPrincipalName = userPrincipalName,
                GivenName = givenName,
                Surname = surname,
                DisplayName = displayName,
                DistinguishedName = distinguishedName,
                OrganizationalUnit = organizationalUnit,
                PhoneNumber = phoneNumber,
                Mobile = Mobile,
                LastPasswordSet = lastPasswordSet,
                UserCannotChangePassword = userCannotChangePassword,
                PasswordNeverExpires = passwordNeverExpires,
                PasswordExpirationDate = passwordExpirationDate,
                RemainingSecondsToExpire = remainingSecondsToExpire,
                UserMustChangePassword = userMustChangePassword
            };
        }

        /// <summary>
        /// Same result shape as ParseLDAPUser, but read from a UserPrincipal: phone and mobile are
        /// set to empty strings, the unit is cut from the DN inline, and enabled uses
        /// Enabled.Value, which throws InvalidOperationException when Enabled is null. Returns null
        /// when the DN yields no unit.
        /// </summary>
        public IQPUser ParseUserPrincipalToIQPUser(UserPrincipal usr, CurrentDomainPolicy currentDomain, bool calculateProperties = true)
        {
            ADUserUtils utils = new ADUserUtils();

            Guid? objectGuid = usr.Guid;

            string samAccountName = usr.SamAccountName;

            string userPrincipalName = usr.UserPrincipalName;

            string distinguishedName = usr.DistinguishedName;

            string givenName = usr.GivenName;

            string surname = usr.Surname;

            string email = usr.EmailAddress;

            string displayName = usr.DisplayName;

            string phoneNumber = "";

            string Mobile = "";

            bool isExpired = false;

            long? remainingSecondsToExpire = 0;

            bool passwordNeverExpires = false;

            DateTime? passwordExpirationDate = null;

            bool userMustChangePassword = false;

            bool userCannotChangePassword = false;

            DateTime? lastPasswordSet = null;

            // Takes the value of the first "OU=" found at index 1 or later. For
            // "CN=Ann,OU=Sales,DC=x" this gives "Sales". If there is no OU, IndexOf returns -1,
            // startIndex becomes 2 and no unit is read, so the user is not converted.
            int startIndex = (usr.DistinguishedName.IndexOf("OU=", 1)) + 3;

            // A unit that is the last DN component has no comma after it, so endIndex is -1 and
            // the user is dropped as well: "CN=Ann,OU=Sales" gives null.
            int endIndex = startIndex < 3 ? -1 : usr.DistinguishedName.IndexOf(",", startIndex);

            string organizationalUnit = endIndex < 0 ? null : usr.DistinguishedName.Substring(startIndex, endIndex - startIndex);

            if (organizationalUnit == null)
            {
                return null;
            }

            DateTime? accountExpires = usr.AccountExpirationDate;

            DateTime? lockOutTime = usr.AccountLockoutTime;

            // Uses the overload that takes the lockout time as a DateTime? instead of the raw
            // attribute text.
            bool isLocked = utils.GetIsLocked(lockOutTime, currentDomain);

            bool enabled = usr.Enabled.Value;

            if (calculateProperties)
            {
                passwordNeverExpires = usr.PasswordNeverExpires;
                passwordExpirationDate = utils.GetPasswordExpirationDate(usr.LastPasswordSet, currentDomain);
                isExpired = utils.GetIsPasswordExpired(passwordNeverExpires, passwordExpirationDate);
                userMustChangePassword = utils.GetUserMustChangePassword(usr);
                remainingSecondsToExpire = utils.GetRemainingSecondsToExpire(passwordExpirationDate);
                lastPasswordSet = usr.LastPasswordSet;
                userCannotChangePassword = usr.UserCannotChangePassword;
            }

            // objectGuid is a Guid?, so a principal without a Guid yields an empty Id string
            // rather than an exception.
            return new ADUserInfo
            {
                Id = objectGuid.ToString(),
                SamAccountName = samAccountName,
                AccountExpires = accountExpires,
                IsLocked = isLocked,
                Enabled = enabled,
                IsExpired = isExpired,
                Email = email,
                UserPrincipalName = userPrincipalName,
                GivenName = givenName,
                Surname = surname,
                DisplayName = displayName,
                DistinguishedName = distinguishedName,
                OrganizationalUnit = organizationalUnit,
                PhoneNumber = phoneNumber,
                Mobile = Mobile,
                LastPasswordSet = lastPasswordSet,
                UserCannotChangePassword = userCannotChangePassword,
                PasswordNeverExpires = passwordNeverExpires,
                PasswordExpirationDate = passwordExpirationDate,
                RemainingSecondsToExpire = remainingSecondsToExpire,
                UserMustChangePassword = userMustChangePassword
            };
        }

        public string GetCurrentDomainPath()
        {
            using (DirectoryEntry dirEntry = new DirectoryEntry("LDAP://RootDSE"))
            {
                return "LDAP://" + dirEntry.Properties["defaultNamingContext"][0].ToString();
            }
        }

        public string GetCurrentDomainContext()
        {
            using (DirectoryEntry dirEntry = new DirectoryEntry("LDAP://RootDSE"))
            {
                return dirEntry.Properties["defaultNamingContext"][0].ToString();
            }
        }

        public string CreateOuDomainPath(string ouPath)
        {
            return $"LDAP://{ouPath},{GetCurrentDomainContext()}";
        }

        /// <summary>
        /// Turns a slash- or comma-separated path into RDN order. If any comma is present the text
        /// is split on commas only; otherwise it is split on slashes. Items are reversed so the
        /// last becomes innermost: "A/B" gives "OU=B,OU=A", and the empty items in "/A//B/" are
        /// skipped with the same result. Whitespace and special characters in items are kept as
        /// given.
        /// </summary>
        public string createOuPath(string ous)
        {
            if (string.IsNullOrWhiteSpace(ous))
            {
                return "";
            }

            var items = ous.Contains(",") ? ous.Split(',') : ous.Split('/');

            List<string> ouList = new List<string>();
            for (int index = items.Length -1; index > -1; index--)
            {
                if (items[index] != "")
                {
                    ouList.Add($"OU={items[index]}");
                }
            }
            return string.Join(",", ouList);
        }

        /// <summary>
        /// Unparseable ids are dropped, and when none parse the result is an empty string, which
        /// adds no restriction rather than matching nothing: ["x"] leaves the filter open to all
        /// users. Otherwise the result is (|(objectGuid=...)...).
        /// </summary>
        public string GetIncludedIdsFilter(IEnumerable<string> includedIds = null)
        {
            var includedIdFilter = includedIds != null && includedIds.Any() ? ConcatGuids(ParseStringGUIDs(includedIds)) : "";

            return includedIdFilter != "" ? $"(|{includedIdFilter})" : "";
        }

        /// <summary>
        /// Wraps the ids as (!(|...)); as with the include filter, ids that do not parse are
        /// ignored, and if none parse nothing is excluded.
        /// </summary>
        public string GetExcludedFilter(IEnumerable<string> excludedIds = null)
        {
            var excludedIdFilter = excludedIds != null && excludedIds.Any() ? ConcatGuids(ParseStringGUIDs(excludedIds)) : "";

            return excludedIdFilter != "" ? $"(!(|{excludedIdFilter}))" : "";
        }

        /// <summary>
        /// Substring match on cn or samaccountname using the escaped text, so a * typed by the user
        /// is matched literally. Empty or null text returns an empty string, which also drops
        /// forceIdQuery.
        /// </summary>
        private string GetTextFilter(string filterText, string forceIdQuery)
        {
            string escapedText = EscapeLdapFilterValue(filterText);
            return !string.IsNullOrEmpty(filterText) ? $"(|(cn=*{escapedText}*)(samaccountname=*{escapedText}*){forceIdQuery})" : "";
        }

        /// <summary>
        /// memberOf equality matches direct membership only; several paths are ORed, so membership
        /// in any one of them suffices.
        /// </summary>
        public string GetSecurityGroupsFilter(IEnumerable<string> includedSecurityGroupsPath = null)
        {
            if (includedSecurityGroupsPath == null || !includedSecurityGroupsPath.Any())
            {
                return "";
            }

            return $"(|{ConcatSecurityGroups(includedSecurityGroupsPath)})";
        }

        /// <summary>
        /// Guid.TryParse accepts the usual text formats, with or without braces and hyphens; null
        /// and invalid entries are skipped without error.
        /// </summary>
        private IEnumerable<Guid> ParseStringGUIDs(IEnumerable<string> guids)
        {
            var result = new List<Guid>();
            foreach (var strGuid in guids)
            {
                Guid guid;
                if (Guid.TryParse(strGuid, out guid))
                {
                    result.Add(guid);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the clauses without an enclosing operator; GetSecurityGroupsFilter wraps them in
        /// (|...).
        /// </summary>
        private string ConcatSecurityGroups(IEnumerable<string> securityGroups)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var securityGroup in securityGroups)
            {
                // Group paths are escaped, so a DN holding filter characters stays one value.
                builder.Append($"(memberOf={EscapeLdapFilterValue(securityGroup)})");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Clauses come back unwrapped; the include filter wraps them in (|...) and the exclude
        /// filter in (!(|...)).
        /// </summary>
        private string ConcatGuids(IEnumerable<Guid> ids)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var guid in ids)
            {
                builder.Append($"(objectGuid={ParseToADGuid(guid)})");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Blank names are skipped, and the OR wrapper is added only when at least one clause was
        /// written, so an all-blank list gives an empty string.
        /// </summary>
        private string ConcatSGs(IEnumerable<string> sgs)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var sg in sgs)
            {
                if (!String.IsNullOrWhiteSpace(sg))
                {
                    builder.Append($"(cn={EscapeLdapFilterValue(sg)})");
                }
            }

            return builder.ToString() != ""? $"(|{builder.ToString()})" : "";
        }

        /// <summary>
        /// Replaces the five characters with special meaning in LDAP filter values by a backslash
        /// and their hex code: "a*(b" becomes "a\2a\28b". Each input character is handled once, so
        /// a backslash added here is not escaped again. Null or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder builder = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Adds a 404 "User not found" entry to result for each requested userId with no
        /// case-insensitive match there. The scan runs only when the counts differ; with equal
        /// counts result is left as is. A null userId on either side throws from ToLower. result is
        /// changed in place.
        /// </summary>
        public void FillPasswordsNotFound(IEnumerable<ResetPasswords> passwords, List<ResetPasswordResponse> result)
        {
            if (passwords.Count() != result.Count())
            {
                foreach (var password in passwords)
                {
                    if (result.FirstOrDefault(passwordObject => {
                        var responseId = passwordObject.userId.ToLower();
                        var requestedId = password.userId.ToLower();

                        return responseId.Equals(requestedId);
                    }) == null)
                    {
                        ResetPasswordResponse notFound = new ResetPasswordResponse
                        {
                            userId = password.userId,
                            message = "User not found",
                            username = "",
                            statusCode = 404,
                            success = false
                        };

                        result.Add(notFound);
                    }
                }
                
            }
        }

        /// <summary>
        /// Adds a failed UserEnabled for each requested id without a case-insensitive match, but
        /// only when the counts differ. A null requested id never equals a response id, so it
        /// always gets a failed entry; a null AccountId in results throws.
        /// </summary>
        public void FillSetEnableNotFound(IEnumerable<string> guids, List<UserEnabled> results)
        {
            if (guids.Count() != results.Count())
            {
                foreach (var id in guids)
                {
                    if (results.FirstOrDefault(result =>
                    {
                        var responseId = result.AccountId.ToLower();
                        var requestedId = id?.ToLower();

                        return responseId.Equals(requestedId);
                    }) == null)
                    {
                        UserEnabled notFound = new UserEnabled
                        {
                            AccountId = id,
                            Success = false,
                            SamAccountName = ""
                        };

                        results.Add(notFound);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the second "CN=", which begins the folder holding the group: for
        /// "CN=Admins,CN=Builtin,DC=x" it returns 10. With one "CN=" or none the result is -1.
        /// </summary>
        public int GetCNIndex (string path)
        {
            return path.IndexOf("CN=", path.IndexOf("CN=") + 1); // the second time it appears corresponds to the folder path
        }

        /// <summary>
        /// Reads from folderIndex up to the next comma and strips "CN=": at index 10 of the path
        /// above this gives "Builtin", so the method returns true. Only Builtin and Users match,
        /// and the comparison is case-sensitive. folderIndex must be a valid index with a comma
        /// somewhere after it, or Substring throws.
        /// </summary>
        public bool IsDefaultSecurityGroup(string path, int folderIndex)
        {
            var data = path.Substring(folderIndex);
            var folder = data.Substring(0, data.IndexOf(",")).Replace("CN=", "");

            if (folder == "Builtin" || folder == "Users")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Binds to domainName on port 389 with the process credentials, and turns sealing on
        /// because AD accepts a unicodePwd change only over an encrypted connection. The control
        /// OID is chosen from the RootDSE reached through the default DirectoryEntry binding, not
        /// through this connection.
        /// </summary>
        public static void ChangePasswordByUser(string distinguishedName = "", string newPassword = "", string domainName = "")
        {
            int port = 389;
            string ldapServer = domainName + string.Format(":{0}", port);
            using (LdapConnection ldapCon = new LdapConnection(new LdapDirectoryIdentifier(ldapServer)))
            {
                ldapCon.SessionOptions.Sealing = true;
                ldapCon.SessionOptions.ProtocolVersion = 3;
                ldapCon.Bind();

                bool useOldOID = false;
                using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
                {
                    useOldOID = !rootDSE.Properties["supportedControl"].Contains(LDAP_SERVER_POLICY_HINTS_OID);
                }

                ChangePasswordWithHistory(ldapCon, distinguishedName, newPassword, useOldOID);
            }
        }

        /// <summary>
        /// Sends a Replace of unicodePwd, which is a reset, together with the policy hints control
        /// set to 1, so the server applies password history and policy to the reset. A null or
        /// empty password sends nothing and returns quietly. Both success and failure pass through
        /// TranslateEx, which throws PasswordException on failure.
        /// </summary>
        private static void ChangePasswordWithHistory(LdapConnection ldapCon, string distinguishedName, string newPassword = null, bool useOldOID=false)
        {
            bool hasRequest = false;
            string attributeName = "unicodePwd";
            DirectoryAttributeModification[] directoryAttributeModificationArray = null;
            ModifyRequest request = null;

            if (!string.IsNullOrEmpty(newPassword))
            {
                DirectoryAttributeModification attributeModification = new DirectoryAttributeModification() { Name = attributeName };
                attributeModification.Add(BuildBytePWD(newPassword));
                attributeModification.Operation = DirectoryAttributeOperation.Replace;
                directoryAttributeModificationArray = new DirectoryAttributeModification[1] { attributeModification };
                request = new ModifyRequest(distinguishedName, directoryAttributeModificationArray);
                string OID = useOldOID ? LDAP_SERVER_POLICY_HINTS_DEPRECATED_OID : LDAP_SERVER_POLICY_HINTS_OID;
                // BER sequence holding the integer 1, the flag value the control carries.
                byte[] controlValue = BerConverter.Encode("{i}", new object[1] { 1 });
                // Marked non-critical, so a server that does not recognize the OID still performs
                // the modify without the policy check.
                DirectoryControl directoryControl = new DirectoryControl(OID, controlValue, false, true);
                request.Controls.Add(directoryControl);
                hasRequest = true;
            }
            if (hasRequest)
            {
                DirectoryResponse directoryResponse = null;
                try
                {
                    directoryResponse = ldapCon.SendRequest(request);
                    ADUtils.TranslateEx(directoryResponse, null, distinguishedName);
                }
                catch (DirectoryOperationException ex)
                {
                    ADUtils.TranslateEx(directoryResponse, ex, distinguishedName);
                }
                catch (Exception ex)
                {
                    ADUtils.TranslateEx(directoryResponse, ex, distinguishedName);
                }
            }
        }

        /// <summary>
        /// unicodePwd takes the password wrapped in double quotes and encoded as UTF-16LE, which
        /// Encoding.Unicode produces.
        /// </summary>
        private static byte[] BuildBytePWD(string pwd)
        {
            return Encoding.Unicode.GetBytes(string.Format("\"{0}\"", pwd));
        }

        /// <summary>
        /// Success means a non-null response with ResultCode 0, and a message is then returned. On
        /// failure with an exception it builds a message and throws PasswordException. For a
        /// DirectoryOperationException the server error text is expected to start with a
        /// hexadecimal code before the first colon; that code is parsed and turned into a Win32
        /// message, falling back to the raw text. Failure with no exception returns an empty string
        /// without throwing.
        /// </summary>
        private static string TranslateEx(DirectoryResponse directoryResponse, Exception exception, string distinguishedName)
        {
            string message = "";
            int num;
            if (directoryResponse == null || directoryResponse.ResultCode != 0)
            {
                num = 0;
            }
            else
            {
                num = 1;
            }
            bool succeeded = num != 0;
            if (succeeded)
            {
                message = string.Format("Update pwd result: {0} \n\tfor {1}\n", directoryResponse.ResultCode.ToString(), distinguishedName);
            }
            else if (!succeeded && exception != null)
            {
                if (exception is DirectoryOperationException)
                {
                    DirectoryOperationException operationException = (DirectoryOperationException)exception;
                    message = string.Format("Update pwd result: {0} \n\tfor {1}\n", operationException.Response.ResultCode.ToString(), distinguishedName);
                    string[] errorParts = operationException.Response.ErrorMessage.Split(':');
                    int errorCode;
                    if (int.TryParse(errorParts[0], NumberStyles.HexNumber, null, out errorCode))
                    {
                        try
                        {
                            Win32Exception win32Exception = new Win32Exception(errorCode);
                            message += string.Format("{0} ({1}) [{2}]\n", win32Exception.Message, operationException.Response.ErrorMessage, operationException.Message);
                        }
                        catch
                        {
                            message += string.Format("{0} [{1}]\n", operationException.Response.ErrorMessage, operationException.Message);
                        }
                    }
                    else {
                        message += string.Format("{0} [{1}]\n", operationException.Response.ErrorMessage, operationException.Message);
                    }
                }
                else
                {
                    message = string.Format("Update pwd result: Error \n\tfor {0}\n", distinguishedName);
                    message += string.Format("{0}\n", exception.Message);
                }
                throw new System.DirectoryServices.AccountManagement.PasswordException(message);
            }

            return message;
        }
        /// <summary>
        /// Gives (&amp;(!(samAccountName=Guest))(!(samAccountName=krbtgt))); the names are fixed,
        /// so they are not escaped.
        /// </summary>
        public string GetExcludedUserFilter()
        {
            if (EXCLUDED_USERS.Length > 0)
            {
                StringBuilder excludedUsers = new StringBuilder();
                excludedUsers.Append("(&");
                for (int i = 0; i < EXCLUDED_USERS.Length; i++)
                {
                    excludedUsers.Append("(!(samAccountName=" + EXCLUDED_USERS[i] + "))");
                }
                excludedUsers.Append(")");
                return excludedUsers.ToString();
            }
            return "";
        }

        public List<string> GetExcludedUserList()
        {
            return EXCLUDED_USERS.ToList();
        }

        /// <summary>
        /// Binds to the domain root and reads its binary objectSid. Any error is written to the
        /// console and null is returned, so callers must check for null.
        /// </summary>
        public static string GetDomainSid(string domainName)
        {
            try
            {
                using (var domain = new DirectoryEntry("LDAP://" + domainName))
                {
                    var sid = new SecurityIdentifier((byte[])domain.Properties["objectSid"].Value, 0);
                    return sid.Value;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving domain SID: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Takes the last hyphen-separated part of a SID: "S-1-5-21-1-2-3-1105" gives "1105". A
        /// null sid throws.
        /// </summary>
        public static string GetRid(string sid)
        {
            
            return sid.Split('-').Last();
        }

        /// <summary>
        /// Searches the subtree rooted at the user's own DN, so the base object itself is a
        /// candidate, for the escaped sAMAccountName. An empty attribute list asks the server for
        /// all user attributes. Returns the first entry, or null when none match; a failing request
        /// throws from SendRequest.
        /// </summary>
        public static SearchResultEntry GetSearchResultEntry(string domainName, IQPUser user)
        {
            SearchRequest searchRequest = new SearchRequest(user.DistinguishedName, "(sAMAccountName=" + EscapeLdapFilterValue(user.SamAccountName) + ")", System.DirectoryServices.Protocols.SearchScope.Subtree, new string[0]);
            using (LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(domainName)))
            {
                
                SearchResponse response = (SearchResponse)connection.SendRequest(searchRequest);
                if (response.Entries.Count > 0)
                {
                    return response.Entries[0];
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
