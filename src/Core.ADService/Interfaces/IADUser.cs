using System;

namespace Core.ADService.Interfaces
{
    /// <summary>
    /// Read-only account state needed to decide whether a user can sign in; IsDeleted, IsLocked,
    /// Enabled and IsExpired are separate flags, so each must be checked on its own, and a null
    /// AccountExpires means no expiry is set.
    /// </summary>
    public interface IADUser
    {
        /// <summary>
        /// User sam account name
        /// </summary>
        string SamAccountName { get; }

        /// <summary>
        /// Expiration date
        /// </summary>
        DateTime? AccountExpires { get; }

        /// <summary>
        /// Is the user deleted
        /// </summary>
        bool IsDeleted { get; }

        /// <summary>
        /// Is the account locked
        /// </summary>
        bool IsLocked { get;}

        /// <summary>
        /// Account enabled
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// Is Account Expired
        /// </summary>
        bool IsExpired { get; }
    }
}
