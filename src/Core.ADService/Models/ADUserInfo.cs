/*
 * Holds one directory user's identity, contact, account-state and password-state values, exposed
 * to callers through IQPUser. ADUtils fills it either from a raw directory search result or from a
 * UserPrincipal, and stores the objectGuid text in Id.
 */
using Core.User.Common;
using System;

namespace Core.ADService.Models
{
    public class ADUserInfo : IQPUser
    {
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
        /// <summary>
        /// Left at 0 rather than null when ADUtils parses a user without calculating the password
        /// fields.
        /// </summary>
        public long? RemainingSecondsToExpire { get; set; }
    }
}
