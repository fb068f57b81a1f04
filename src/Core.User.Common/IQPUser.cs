using System;

namespace Core.User.Common
{
    /// <summary>
    /// A user as the agent reports it, whether it comes from the directory or from this machine's
    /// local accounts. Every member is settable, because the local service fills the status
    /// fields after mapping the account.
    /// </summary>
    public interface IQPUser
    {
        string SID { get; set; }
        /// <summary>
        /// The objectGUID text for directory users, the SID for local users.
        /// </summary>
        string Id { get; set; }
        string SamAccountName { get; set; }
        DateTime? AccountExpires { get; set; }
        bool IsDeleted { get; set; }
        bool IsLocked { get; set; }
        bool Enabled { get; set; }
        bool IsExpired { get; set; }
        string Email { get; set; }
        string UserPrincipalName { get; set; }
        string GivenName { get; set; }
        string Surname { get; set; }
        string DisplayName { get; set; }
        string DistinguishedName { get; set; }
        string OrganizationalUnit { get; set; }
        DateTime? LastPasswordSet { get; set; }
        int BadPasswordCount { get; set; }
        DateTime? BadPasswordTime { get; set; }
        bool UserCannotChangePassword { get; set; }
        bool PasswordNeverExpires { get; set; }
        string PhoneNumber { get; set; }
        string Mobile { get; set; }
        bool UserMustChangePassword { get; set; }
        DateTime? PasswordExpirationDate { get; set; }
        long? RemainingSecondsToExpire { get; set; }
    }
}
