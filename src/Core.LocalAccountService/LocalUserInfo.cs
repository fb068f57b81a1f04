namespace Core.LocalAccountService
{
    using System;

    using Core.User.Common;

    /// <summary>
    /// Plain data record for a local account; the fields mirror directory-style user attributes, so
    /// many may stay unset for local users.
    /// </summary>
    public class LocalUserInfo : IQPUser
    {
        /// <summary>
        /// Gets or sets Account SID
        /// </summary>
        public string SID { get; set; }

        /// <summary>
        /// Gets or sets Account Name
        /// </summary>
        public string SamAccountName { get; set; }

        /// <summary>
        /// Gets or sets account expiration
        /// </summary>
        public DateTime? AccountExpires { get; set; }

        /// <summary>
        /// Gets or sets allow to know if the account is deleted
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Gets or sets allow to know if the account is locked out
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user is expired
        /// </summary>
        public bool IsExpired { get; set; }

        /// <summary>
        /// Gets or sets Email for the user.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets UserPrincipalName for the user.
        /// </summary>
        public string UserPrincipalName { get; set; }

        /// <summary>
        /// Gets or sets DisplayName for the user.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets distinguished name for the user
        /// </summary>
        public string DistinguishedName { get; set; }

        /// <summary>
        /// Gets or sets Organizational Unit for the user
        /// </summary>
        public string OrganizationalUnit { get; set; }

        /// <summary>
        /// Gets or sets LastPasswordSet for the user
        /// </summary>
        public DateTime? LastPasswordSet { get; set; }

        /// <summary>
        /// Gets or sets BadPasswordCount
        /// </summary>
        public int BadPasswordCount { get; set; }

        /// <summary>
        /// Gets or sets BadPasswordTime
        /// </summary>
        public DateTime? BadPasswordTime { get; set; }

        /// <summary>
        /// Gets or sets LockoutTime
        /// </summary>
        public DateTime? LockoutTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether UserCannotChangePassword
        /// </summary>
        public bool UserCannotChangePassword { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PasswordNeverExpires
        /// </summary>
        public bool PasswordNeverExpires { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether UserMustChangePassword
        /// </summary>
        public bool UserMustChangePassword { get; set; }

        /// <summary>
        /// Gets or sets UserAccountControl
        /// </summary>
        public int? UserAccountControl { get; set; }

        /// <summary>
        /// Gets or sets WhenChanged
        /// </summary>
        public DateTime WhenChanged { get; set; }

        /// <summary>
        /// Gets or sets WhenCreated
        /// </summary>
        public DateTime WhenCreated { get; set; }

        /// <summary>
        /// Gets or sets PasswordExpirationDate
        /// </summary>
        public DateTime? PasswordExpirationDate { get; set; }

        /// <summary>
        /// Gets or sets RemainingSecondsToExpire
        /// </summary>
        public long? RemainingSecondsToExpire { get; set; }

        /// <summary>
        /// Gets or sets GivenName
        /// </summary>
        public string GivenName { get; set; }

        /// <summary>
        /// Gets or sets Last Name
        /// </summary>
        public string Surname { get; set; }

        /// <summary>
        /// Gets or sets PhoneNumber
        /// </summary>
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Gets or sets Mobile
        /// </summary>
        public string Mobile { get; set; }

        /// <summary>
        /// Gets or sets the Id.
        /// </summary>
        public string Id { get; set; }
    }
}
