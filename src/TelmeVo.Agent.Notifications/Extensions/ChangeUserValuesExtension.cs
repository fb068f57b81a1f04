/*
 * Converts user objects into the stored UserInfo shape, converts the current domain policy into a
 * DomainPolicy, and detects when a stored policy differs from a new one. Each converter returns
 * null for null input and turns a null organizational unit into an empty string. Values are copied
 * field by field. A property added to UserInfo or DomainPolicy stays unset on the result until it
 * is also copied here.
 */
using Core.DomainService.Models;
using Core.Extensions;
using Core.User.Common;
using TelmeVo.Agent.LocalDataBase.Models;
using TelmeVo.Agent.Notifications.Models;

namespace TelmeVo.Agent.Notifications.Extensions
{
    public static class ChangeUserValuesExtension
    {
        /// <summary>
        /// ChangedUserValues implements IQPUser, so the compiler picks this overload over the
        /// IQPUser one when the argument's static type is ChangedUserValues. Unlike that overload,
        /// it leaves DisplayName, GivenName and Surname unset on the result.
        /// </summary>
        public static UserInfo GetUserInfo(this ChangedUserValues user)
        {
            if (user == null) return null;

            return new UserInfo
            {
                SID = user.SID,
                Id = user.Id,
                SamAccountName = user.SamAccountName,
                AccountExpires = user.AccountExpires.FixSqlDateTime(),
                IsLocked = user.IsLocked,
                Enabled = user.Enabled,
                IsDeleted = user.IsDeleted,
                IsExpired = user.IsExpired,
                Email = user.Email,
                LastPasswordSet = user.LastPasswordSet.FixSqlDateTime(),
                OrganizationalUnit = user.OrganizationalUnit ?? string.Empty,
                UserCannotChangePassword = user.UserCannotChangePassword
            };
        }

        /// <summary>
        /// Null display, given and surname values become empty strings. Change&lt;string&gt; in the
        /// check helpers treats null and empty as different, so this choice affects later
        /// comparisons against the result.
        /// </summary>
        public static UserInfo GetUserInfo(this IQPUser user)
        {
            if (user == null) return null;

            return new UserInfo
            {
                SID = user.SID,
                Id = user.Id,
                SamAccountName = user.SamAccountName,
                DisplayName = user.DisplayName ?? string.Empty,
                GivenName = user.GivenName ?? string.Empty,
                Surname = user.Surname ?? string.Empty,
                AccountExpires = user.AccountExpires.FixSqlDateTime(),
                IsLocked = user.IsLocked,
                Enabled = user.Enabled,
                IsDeleted = user.IsDeleted,
                IsExpired = user.IsExpired,
                Email = user.Email,
                LastPasswordSet = user.LastPasswordSet.FixSqlDateTime(),
                OrganizationalUnit = user.OrganizationalUnit ?? string.Empty,
                UserCannotChangePassword = user.UserCannotChangePassword
            };
        }

        /// <summary>
        /// Copies all ten policy fields, including the name and distinguished name, which
        /// HasChanged also compares.
        /// </summary>
        public static DomainPolicy GetDomainPolicy(this CurrentDomainPolicy currentDomainPolicy)
        {
            if (currentDomainPolicy == null) return null;

            return new DomainPolicy
            {
                LockoutDuration = currentDomainPolicy.LockoutDuration,
                MaxPasswordAge = currentDomainPolicy.MaxPasswordAge,
                MinPasswordAge = currentDomainPolicy.MinPasswordAge,
                LockoutObservationWindow = currentDomainPolicy.LockoutObservationWindow,
                MinPasswordLength = currentDomainPolicy.MinPasswordLength,
                PasswordHistoryLength = currentDomainPolicy.PasswordHistoryLength,
                LockoutThreshold = currentDomainPolicy.LockoutThreshold,
                PasswordProperties = currentDomainPolicy.PasswordProperties,
                Name = currentDomainPolicy.Name,
                DistinguishedName = currentDomainPolicy.DistinguishedName
            };
        }

        /// <summary>
        /// Returns true when any of the ten fields differs. When newPolicy is null, the result is
        /// true for a non-null original and false when both are null. Expects a non-null
        /// originalPolicy whenever newPolicy is non-null, because its fields are read directly.
        /// Names use string equality, so a change only in letter case counts as a change.
        /// </summary>
        public static bool HasChanged(this DomainPolicy originalPolicy, DomainPolicy newPolicy)
        {
            if (newPolicy == null) return originalPolicy != newPolicy;

            return (originalPolicy.LockoutDuration != newPolicy.LockoutDuration)
                || (originalPolicy.MaxPasswordAge != newPolicy.MaxPasswordAge)
                || (originalPolicy.MinPasswordAge != newPolicy.MinPasswordAge)
                || (originalPolicy.LockoutObservationWindow != newPolicy.LockoutObservationWindow)
                || (originalPolicy.MinPasswordLength != newPolicy.MinPasswordLength)
                || (originalPolicy.PasswordHistoryLength != newPolicy.PasswordHistoryLength)
                || (originalPolicy.LockoutThreshold != newPolicy.LockoutThreshold)
                || (originalPolicy.PasswordProperties != newPolicy.PasswordProperties)
                || (originalPolicy.Name != newPolicy.Name)
                || (originalPolicy.DistinguishedName != newPolicy.DistinguishedName);
        }
    }
}
