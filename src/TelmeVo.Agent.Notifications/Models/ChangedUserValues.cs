/*
 * Builds an IQPUser snapshot of one account from one of three sources: an LDAP search result, a
 * local account looked up by SID, or the stored record of a deleted user. Each constructor first
 * fills a dictionary of DirectoryAttribute values keyed by attribute name, then LoadValues derives
 * the user properties from it through ADUserUtils. The local and deleted paths add synthetic
 * attributes only for account name, display name and account control. After LoadValues they
 * overwrite the password and lockout fields from their source object. The LDAP path instead
 * recomputes lock and expiry state from the domain policy.
 */
using Core.ADService.Utils;
using Core.DomainService.Models;
using Core.LocalAccountService;
using Core.User.Common;
using TelmeVo.Agent.LocalDataBase.Models;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace TelmeVo.Agent.Notifications.Models
{
    public class ChangedUserValues : IQPUser
    {
        /// <summary>
        /// Bit written into the synthetic useraccountcontrol attribute when a local or deleted
        /// account is disabled.
        /// </summary>
        private const int AccountDisable = 2;

        private readonly ADUserUtils _aDUserUtils;
        private readonly IAllUsers _getAllUsers;
        /// <summary>
        /// Set only by the search-result constructor; the other paths leave it null.
        /// </summary>
        private readonly CurrentDomainPolicy _domainAccountPolicy = null;

        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparison, so LoadValues finds an
        /// attribute only when its name matches the lowercase key exactly.
        /// </summary>
        private readonly Dictionary<string, DirectoryAttribute> valueMap = new Dictionary<string, DirectoryAttribute>();

        public bool IsLocalAccount { get; private set; }

        public int? UserAccountControl { get; private set; }

        public IEnumerable<string> MemberOF { get; private set; }

        public DateTime? LockoutTime { get; private set; }

        public string SID { get; set; }
        public string Id { get; set; }
        public string SamAccountName { get; set; }
        public DateTime? AccountExpires { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsLocked { get; set; }

        public bool Enabled { get; set; }

        public bool IsExpired { get; set; }

        public string Email { get; set; }
        public string UserPrincipalName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string DisplayName { get; set; }
        public string DistinguishedName { get; set; }

        public string OrganizationalUnit { get; set; }

        public DateTime? LastPasswordSet { get; set; }
        public int BadPasswordCount { get; set; }
        public DateTime? BadPasswordTime { get; set; }

        public bool UserCannotChangePassword { get; set; }
        public bool PasswordNeverExpires { get; set; }

        public string PhoneNumber { get; set; }
        public string Mobile { get; set; }

        public bool UserMustChangePassword { get; set; }
        public DateTime? PasswordExpirationDate { get; set; }
        public long? RemainingSecondsToExpire { get; set; }

        /// <summary>
        /// Every other constructor chains here so the helper objects exist before LoadValues runs.
        /// </summary>
        public ChangedUserValues()
        {
            _aDUserUtils = new ADUserUtils();
            _getAllUsers = new AllUsers();
        }

        public ChangedUserValues(SearchResultEntry entry, CurrentDomainPolicy domainAccountPolicy) : this()
        {
            _domainAccountPolicy = domainAccountPolicy;
            MapValues(entry);

            byte[] objectGuid = null;
            // Fallback Id for entries without an objectguid attribute. Otherwise the attribute's
            // bytes become the GUID string below.
            Id = Guid.Empty.ToString();
            objectGuid = GetValue<byte[]>("objectguid");

            if (objectGuid != null)
            {
                Id = new Guid(objectGuid).ToString();
            }

            // Must run before the lines below, because GetIsPasswordExpired reads
            // PasswordNeverExpires, which LoadValues sets from useraccountcontrol.
            LoadValues();

            // Lock state is computed here rather than in LoadValues because it takes the domain
            // policy, which only this path has.
            IsLocked = _aDUserUtils.GetIsLocked(GetStringValue("lockouttime"), _domainAccountPolicy);
            // PasswordExpirationDate must be set first, because the next two lines derive expiry
            // state and remaining seconds from it.
            PasswordExpirationDate = _aDUserUtils.GetPasswordExpirationDate(GetStringValue("pwdlastset"), _domainAccountPolicy);
            IsExpired = _aDUserUtils.GetIsPasswordExpired(PasswordNeverExpires, PasswordExpirationDate);
            RemainingSecondsToExpire = _aDUserUtils.GetRemainingSecondsToExpire(PasswordExpirationDate);
            // Any non-empty isdeleted attribute marks the user as deleted.
            IsDeleted = !String.IsNullOrEmpty(GetStringValue("isdeleted"));
        }

        /// <summary>
        /// Looks up a local account by SID. If none is found, it returns early and leaves every
        /// property at its default, including a null Id and SID.
        /// </summary>
        public ChangedUserValues(string SID) : this()
        {
            var users = _getAllUsers.GetAllUsers(includedIds: new[] { SID }.ToList(), withStatus: true).ToList();

            if (users == null)
            {
                return;
            }
            IQPUser localAccount = users.FirstOrDefault();
            if (localAccount == null)
            {
                return;
            }

            AddValue("samaccountname", new DirectoryAttribute("samaccountname", localAccount.SamAccountName));
            AddValue("displayname", new DirectoryAttribute("displayname", localAccount.DisplayName));

            // Encodes the enabled flag in useraccountcontrol form so LoadValues derives Enabled
            // the same way as for directory entries. A disabled account gives "2"; an enabled one
            // gives "0".
            int attributeValue = 0;

            if (!localAccount.Enabled)
            {
                attributeValue |= AccountDisable;
            }

            AddValue("useraccountcontrol", new DirectoryAttribute("useraccountcontrol", attributeValue.ToString()));

            this.SID = localAccount.SID.ToString();
            Id = localAccount.Id;
            IsLocalAccount = true;

            // LoadValues resets LastPasswordSet, PasswordNeverExpires and UserMustChangePassword
            // from attributes this path never adds, so the assignments below must stay after this
            // call.
            LoadValues();

            UserMustChangePassword = localAccount.UserMustChangePassword;
            IsLocked = localAccount.IsLocked;
            PasswordNeverExpires = localAccount.PasswordNeverExpires;
            PasswordExpirationDate = localAccount.PasswordExpirationDate;
            IsExpired = localAccount.IsExpired;
            LastPasswordSet = localAccount.LastPasswordSet;
        }

        /// <summary>
        /// Rebuilds a user from its stored record after deletion and marks it as deleted and local.
        /// deletedUserInfo must be non-null, because its fields are read directly.
        /// </summary>
        public ChangedUserValues(string SID, UserInfo deletedUserInfo) : this()
        {
            #region Add Values

            AddValue("samaccountname", new DirectoryAttribute("samaccountname", deletedUserInfo.SamAccountName));
            AddValue("displayname", new DirectoryAttribute("displayname", deletedUserInfo.DisplayName));

            int attributeValue = 0;

            if (!deletedUserInfo.Enabled)
            {
                attributeValue |= AccountDisable;
            }

            AddValue("useraccountcontrol", new DirectoryAttribute("useraccountcontrol", attributeValue.ToString()));
            AddValue("isdeleted", new DirectoryAttribute("useraccountcontrol", "1"));

            // LoadValues never touches IsDeleted, so this value survives the call below.
            IsDeleted = true;

            #endregion Add Values

            this.SID = SID;
            Id = deletedUserInfo.Id;
            IsLocalAccount = true;

            // As in the SID path, the password and lockout assignments after this call overwrite
            // what LoadValues derived from missing attributes.
            LoadValues();
            UserMustChangePassword = deletedUserInfo.UserMustChangePassword;
            IsLocked = deletedUserInfo.IsLocked;
            PasswordNeverExpires = deletedUserInfo.PasswordNeverExpires;
            PasswordExpirationDate = deletedUserInfo.PasswordExpirationDate;
            IsExpired = deletedUserInfo.IsExpired;
            LastPasswordSet = deletedUserInfo.LastPasswordSet;
        }

        /// <summary>
        /// Reads every supported attribute. Missing display, given and surname values become empty
        /// strings, mail and mobile stay null, and a missing bad password count becomes 0.
        /// </summary>
        private void LoadValues()
        {
            SamAccountName = GetStringValue("samaccountname");
            DisplayName = GetStringValue("displayname") != null ? GetStringValue("displayname") : "";
            GivenName = GetStringValue("givenname") != null ? GetStringValue("givenname") : "";
            Surname = GetStringValue("sn") != null ? GetStringValue("sn") : "";
            UserAccountControl = _aDUserUtils.ParseStringToInt(GetStringValue("useraccountcontrol"));
            Enabled = _aDUserUtils.GetIsEnabled(UserAccountControl);
            PasswordNeverExpires = _aDUserUtils.GetPasswordNeverExpires(UserAccountControl);
            Email = GetStringValue("mail");
            Mobile = GetStringValue("mobile");
            AccountExpires = _aDUserUtils.GetAccountExpires(GetStringValue("accountexpires"));
            var lockoutTimeValue = _aDUserUtils.ParseStringToLong(GetStringValue("lockouttime"));
            LockoutTime = _aDUserUtils.GetDateTimeFixedYear(lockoutTimeValue);

            var pwdlastsetvalue = _aDUserUtils.ParseStringToLong(GetStringValue("pwdlastset"));
            LastPasswordSet = _aDUserUtils.GetDateTimeFixedYear(pwdlastsetvalue);

            var badpasswordtimevalue = _aDUserUtils.ParseStringToLong(GetStringValue("badpasswordtime"));
            BadPasswordTime = _aDUserUtils.GetDateTimeFixedYear(badpasswordtimevalue);

            var badPasswordCountValue = _aDUserUtils.ParseStringToInt(GetStringValue("badpwdcount"));

            UserMustChangePassword = _aDUserUtils.GetUserMustChangePassword(GetStringValue("pwdlastset"), UserAccountControl);
            BadPasswordCount = badPasswordCountValue ?? 0;
            // The organizational unit is parsed from the distinguished name and falls back to an
            // empty string.
            OrganizationalUnit = _aDUserUtils.GetParsedOrganizationalUnit(GetStringValue("distinguishedname")) ?? string.Empty;
            // Passes the whole attribute map, so group membership is read from it directly.
            MemberOF = _aDUserUtils.GetMemberOf(valueMap);
        }

        private void MapValues(SearchResultEntry entry)
        {
            // Copies every returned attribute under the name the search result reports.
            foreach (string attributeName in entry.Attributes.AttributeNames)
            {
                DirectoryAttribute val = entry.Attributes[attributeName];
                AddValue(attributeName, val);
            }
        }

        private void AddValue(string key, DirectoryAttribute value)
        {
            // Null or empty keys are rejected, and Dictionary.Add then throws on a repeated key.
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");
            valueMap.Add(key, value);
        }

        private T GetValue<T>(string key)
        {
            valueMap.TryGetValue(key, out var val);
            // Returns the first value only. DirectoryAttribute.GetValues accepts only string and
            // byte[] as the requested type, so T is limited to those two.
            return val == null ? default(T) : (T)val.GetValues(typeof(T))[0];
        }

        private string GetStringValue(string key)
        {
            return GetValue<string>(key);
        }
    }
}
