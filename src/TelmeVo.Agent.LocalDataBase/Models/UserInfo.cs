using Core.User.Common;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TelmeVo.Agent.LocalDataBase.Models
{
    /// <summary>
    /// The table name is fixed, so renaming the class or the DbSet does not change the table.
    /// </summary>
    [Table("UserInfo")]
    public class UserInfo : IQPUser
    {
        /// <summary>
        /// A local surrogate key. The directory identity is in Id and SID, and these are only
        /// indexed, not unique.
        /// </summary>
        [Key]
        public long UniqueId { get; set; }

        /// <summary>
        /// A security identifier (SID) is a unique value of variable length
        /// used to identify a trustee. All user accounts and groups have SIDs.
        /// </summary>
        public string SID { get; set; }

        /// <summary>
        /// Represents an object's immutable unique identifier. This is used to prevent the same user
        /// from being added to the database when using email for the user account.
        /// </summary>
        [Required]
        public string Id { get; set; }

        /// <summary>
        /// Represents the user's logon name used to support clients and servers running earlier versions of the operating system, such as Windows NT 4.0, Windows 95, Windows 98, and LAN Manager. 
        /// This attribute must be 20 characters or less to support earlier clients. 
        /// By default, the SAMAccountName may not be modified if the object is a domain controller (UAC includes SERVER_TRUST_ACCOUNT).
        /// Web agents use either sAMAccountName or userPrincipalName as the login ID. The userPrincipalName is preferred for LDAP, but it does not guarantee uniqueness.
        /// </summary>
        [Required]
        [StringLength(256)]
        public string SamAccountName { get; set; }

        /// <summary>
        /// Represents the date and time that the account expires. 
        /// If you do not want the account to expire:
        ///    With ADSI Edit, you must clear the attribute value inorder not to have an expiration date. 
        ///    With Microsoft Visual Basic .NET code, assign the value Nothing (null) to the attribute property. 
        /// </summary>
        /// <see cref="https://learn.microsoft.com/en-us/windows/win32/adschema/a-accountexpires"/>
        public DateTime? AccountExpires { get; set; }

        /// <summary>
        /// Represents whether the active directory account has been deleted. A good way to sync users when properties
        /// rely on specific flags which determine if the user is active. In active directory, it's user flags. To filter
        /// these users we make this property true or false if the user has been deleted.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Represents whether the active directory account has been locked. This must be accompanied by
        /// other factors to determine whether an account is locked, but this principly as it relates
        /// directly to whether an account is active in Active Directory.
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// Represents whether the user has been enabled in Active Directory.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Represents whether the user account is expired.
        /// </summary>
        public bool IsExpired { get; set; }

        /// <summary>
        /// This is the Active Directory email. Note this is the exact email assigned to the user
        /// under the property 'mail' in Active Directory.
        /// </summary>   
        [StringLength(320)]
        public string? Email { get; set; }

        /// <summary>
        /// Represents the user's UPN alias taken from AD.
        /// </summary>
        public string? UserPrincipalName { get; set; }

        /// <summary>
        /// This is the Active Directory first name. Note this is the exact first name assigned to the user
        /// under the property 'givenName' in Active Directory.
        /// </summary>
        [StringLength(320)]
        public string? GivenName { get; set; }

        /// <summary>
        /// This is the Active Directory last name. Note this is the exact last name assigned to the user
        /// under the property 'sn' or 'lastName' in Active Directory.
        /// </summary>
        [StringLength(320)]
        public string? Surname { get; set; }

        /// <summary>
        /// Represents the user's display name assigned to the user in Active Directory
        /// under the property "displayName”
        /// </summary>
        [StringLength(320)]
        public string? DisplayName { get; set; }

        /// <summary>
        /// This is the Active Directory OU. This is where the user was located in directory to be fetched by the agent.
        /// Today we send one distinguished name for a user, but in the future, we anticipate the need to send multiple 
        /// distinguished names.
        /// </summary>
        [Required]
        [StringLength(2048)]
        public string OrganizationalUnit { get; set; }

        /// <summary>
        /// Represents the date when the password was last set for the user.
        /// </summary>
        public DateTime? LastPasswordSet { get; set; }

        /// <summary>
        /// This is the user distinguished name i.e the complete path in Active directory.
        /// </summary>
        [NotMapped]
        public string DistinguishedName { get; set; }

        /// <summary>
        /// This is the number of attempts the user made to incorrectly login. This is determined by the agent extension.
        /// </summary>
        [NotMapped]
        public int BadPasswordCount { get; set; }

        /// <summary>
        /// This is last date the user failed to login.
        /// </summary>
        [NotMapped]
        public DateTime? BadPasswordTime { get; set; }

        /// <summary>
        /// Represents whether the user is able to change their password. This is determined by the agent extension.
        /// </summary>
        public bool UserCannotChangePassword { get; set; }

        /// <summary>
        /// Represents whether the user has a password that never expires. This is determined by the agent extension.
        /// </summary>
        [NotMapped]
        public bool PasswordNeverExpires { get; set; }

        /// <summary>
        /// Represents the user phone number. This is fetched from Active Directory.
        /// </summary>
        [NotMapped]
        public string? PhoneNumber { get; set; }

        /// <summary>
        /// Shows the user's mobile number. Fetched from Active Directory.
        /// </summary>
        [NotMapped]
        public string? Mobile { get; set; }

        /// <summary>
        /// Whether the user must change the password at next logon.
        /// </summary>
        [NotMapped]
        public bool UserMustChangePassword { get; set; }

        /// <summary>
        /// Shows the expiry date of the user's password. Note this date is estimated
        /// as we don't have direct access to this value in Active Directory.
        /// </summary>
        [NotMapped]
        public DateTime? PasswordExpirationDate { get; set; }

        /// <summary>
        /// The remaining seconds to expire for an account..
        /// </summary>
        [NotMapped]
        public long? RemainingSecondsToExpire { get; set; }
    }
}
