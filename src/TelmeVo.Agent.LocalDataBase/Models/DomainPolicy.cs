using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace TelmeVo.Agent.LocalDataBase.Models
{
    /// <summary>
    /// There is one row per domain, keyed by DistinguishedName.
    /// </summary>
    public class DomainPolicy
    {
        /// <summary>
        /// Defines how long a user's account is locked after too many failed login attempts.
        /// </summary>
        public TimeSpan LockoutDuration { get; set; }

        /// <summary>
        /// The number of days remaining (from now) until the password expires
        /// </summary>
        public TimeSpan MaxPasswordAge { get; set; }

        /// <summary>
        /// The minimum number of days a user must (from now) use a password.
        /// </summary>
        public TimeSpan MinPasswordAge { get; set; }

        /// <summary>
        /// The period of time that must pass after failed logon attempts before the failed login attempts counter resets to 0.
        /// </summary>
        public TimeSpan LockoutObservationWindow { get; set; }

        /// <summary>
        /// The smallest number of characters the password must be
        /// </summary>
        public int MinPasswordLength { get; set; }

        /// <summary>
        /// The number of previous unique passwords a user must use.
        /// </summary>
        public int PasswordHistoryLength { get; set; }

        /// <summary>
        /// The number of failed login attempts before the user's account is locked.
        /// </summary>
        public int LockoutThreshold { get; set; }

        /// <summary>
        /// A bit field of flags that specifies the applicable policies, such as complexity requirements and allowable passwords.
        /// </summary>
        public string PasswordProperties { get; set; }

        /// <summary>
        /// The name of this object.
        /// </summary
        public string Name { get; set; }

        /// <summary>
        /// The unique identifier of the domain.
        /// </summary>
        [Key]
        public string DistinguishedName { get; set; }

        /// <summary>
        /// A parameterless constructor for EF to use when it materialises rows.
        /// </summary>
        public DomainPolicy()
        {
        }
    }
}
