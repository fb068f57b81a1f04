namespace Core.LocalAccountService
{
    using System;

    /// <summary>
    /// The local password policy.
    /// </summary>
    public class LocalPasswordPolicy : ILocalPasswordPolicy
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LocalPasswordPolicy"/> class.
        /// </summary>
        public LocalPasswordPolicy()
        {
        }

        /// <summary>
        /// Gets or sets MinPasswordLength
        /// </summary>
        public int MinPasswordLength { get; set; }

        /// <summary>
        /// Gets or sets LockoutThreshold
        /// </summary>
        public int LockoutThreshold { get; set; }

        /// <summary>
        /// Gets or sets PasswordProperties
        /// </summary>
        public string PasswordProperties { get; set; }

        /// <summary>
        /// Gets or sets MaxPasswordAge
        /// </summary>
        public TimeSpan MaxPasswordAge { get; set; }

        /// <summary>
        /// Gets or sets LockoutDuration
        /// </summary>
        public TimeSpan LockoutDuration { get; set; }

        /// <summary>
        /// Gets or sets MinPasswordAge
        /// </summary>
        public TimeSpan MinPasswordAge { get; set; }

        /// <summary>
        /// Gets or sets LockoutObservationWindow
        /// </summary>
        public TimeSpan LockoutObservationWindow { get; set; }

        /// <summary>
        /// Gets or sets PasswordHistoryLength
        /// </summary>
        public int PasswordHistoryLength { get; set; }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        public string DomainDistinguishedName { get; set; }

        /// <summary>
        /// Replace the to string.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString() => @"DistinguishedName:" + this.DomainDistinguishedName + "\r\n"
                                             + $"MaxPasswordAge:{this.MaxPasswordAge}\r\n"
                                             + $"MinPasswordAge:{this.MinPasswordAge}\r\n"
                                             + $"LockoutDuration:{this.LockoutDuration}\r\n"
                                             + $"LockoutObservationWindow:{this.LockoutObservationWindow}\r\n"
                                             + $"MinPasswordLength:{this.MinPasswordLength}\r\n"
                                             + $"PasswordHistoryLength:{this.PasswordHistoryLength}\r\n"
                                             + "PasswordProperties:" + this.PasswordProperties + "\r\n";
    }
}
