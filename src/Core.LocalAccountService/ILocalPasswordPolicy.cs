namespace Core.LocalAccountService {
    using System;

    /// <summary>
    /// The LocalPasswordPolicy interface.
    /// </summary>
    public interface ILocalPasswordPolicy {
        /// <summary>
        /// Gets or sets MinPasswordLength
        /// </summary>
        int MinPasswordLength { get; set; }

        /// <summary>
        /// Gets or sets LockoutThreshold
        /// </summary>
        int LockoutThreshold { get; set; }

        /// <summary>
        /// Gets or sets PasswordProperties
        /// </summary>
        string PasswordProperties { get; set; }

        /// <summary>
        /// Gets or sets MaxPasswordAge
        /// </summary>
        TimeSpan MaxPasswordAge { get; set; }

        /// <summary>
        /// Gets or sets LockoutDuration
        /// </summary>
        TimeSpan LockoutDuration { get; set; }

        /// <summary>
        /// Gets or sets MinPasswordAge
        /// </summary>
        TimeSpan MinPasswordAge { get; set; }

        /// <summary>
        /// Gets or sets LockoutObservationWindow
        /// </summary>
        TimeSpan LockoutObservationWindow { get; set; }

        /// <summary>
        /// Gets or sets PasswordHistoryLength
        /// </summary>
        int PasswordHistoryLength { get; set; }

        /// <summary>
        /// Gets or sets DistinguishedName.
        /// </summary>
        string DomainDistinguishedName { get; set; }
    }
}
