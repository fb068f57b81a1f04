using System;

namespace Core.User.Common.Models
{
    /// <summary>
    /// A user to warn about the coming expiry of the password.
    /// </summary>
    public class UserNotificationPasswordExpire
    {
        /// <summary>
        /// The objectGUID text for directory users, the SID for local users.
        /// </summary>
        public string Id { get; }
        public DateTime? PasswordExpirationDate { get; }
        /// <summary>
        /// Whole days left, rounded up.
        /// </summary>
        public int RemainingDays { get; }

        public UserNotificationPasswordExpire(string id, DateTime? passwordExpirationDate, int remainingDays)
        {
            Id = id;
            PasswordExpirationDate = passwordExpirationDate;
            RemainingDays = remainingDays;
        }
    }
}
