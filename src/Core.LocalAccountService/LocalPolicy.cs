namespace Core.LocalAccountService
{
    using System;
    using System.Diagnostics;
    using System.IO;

    using Core.DomainService.Enum;

    /// <summary>
    /// The local policy.
    /// </summary>
    public sealed class LocalPolicy
    {
        /// <summary>
        /// systemAccess group policies.
        /// </summary>
        private IniSection systemAccess;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalPolicy"/> class.
        /// </summary>
        public LocalPolicy()
        {
            // Loads on construction, so creating an instance runs secedit and blocks until the
            // export finishes.
            this.LoadLocalPolicy();
        }

        /// <summary>
        /// Reload local policy
        /// </summary>
        public void ReloadPolicy()
        {
            // Runs the whole export again and replaces the cached System Access section; values
            // read earlier are not updated.
            this.LoadLocalPolicy();
        }

        /// <summary>
        /// Load the policy file
        /// </summary>
        private void LoadLocalPolicy()
        {
            // Creates an empty temporary file whose path is handed to secedit as the export
            // target.
            string filename = Path.GetTempFileName();
            var proc = new Process
                       {
                           StartInfo =
                               {
                                   FileName = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\system32\secedit.exe"),
                                   Arguments = $"/export /cfg \"{filename}\" /quiet",
                                   CreateNoWindow = true,
                                   UseShellExecute = false
                               }
                       };

            // UseShellExecute must stay false for CreateNoWindow to take effect; the exit code is
            // not checked.
            proc.Start();
            // The file must be fully written before it is parsed, so the wait has to come before
            // the load.
            proc.WaitForExit();
            proc.Dispose();
            // If the export has no System Access section, systemAccess is left null and every
            // later property read throws.
            IniFile.Load(filename).Sections.TryGetValue("System Access", out this.systemAccess);
            // The temporary file is removed only when the load succeeds; an exception above leaves
            // it behind.
            File.Delete(filename);
        }

        /// <summary>
        /// Gets MaxPasswordAge
        /// </summary>
        public TimeSpan MaxPasswordAge => TimeSpan.FromDays(double.Parse(this.getStringValue("MaximumPasswordAge")));

        /// <summary>
        /// Gets LockoutDuration
        /// </summary>
        public TimeSpan LockoutDuration
        {
            // Unlike the other values, a missing or non-numeric entry yields zero minutes here
            // instead of throwing.
            get
            {
                double value = 0;
                double.TryParse(this.getStringValue("LockoutDuration"), out value);
                return TimeSpan.FromMinutes(value);
            }
        }

        /// <summary>
        /// Gets MinPasswordAge
        /// </summary>
        public TimeSpan MinPasswordAge => TimeSpan.FromDays(double.Parse(this.getStringValue("MinimumPasswordAge")));

        /// <summary>
        /// Not available
        /// </summary>
        public TimeSpan LockoutObservationWindow { get; private set; }

        /// <summary>
        /// Gets LockoutThreshold
        /// </summary>
        public int LockoutThreshold => int.Parse(this.getStringValue("LockoutBadCount"));

        /// <summary>
        /// Gets MinPasswordLength
        /// </summary>
        public int MinPasswordLength => int.Parse(this.getStringValue("MinimumPasswordLength"));

        /// <summary>
        /// Gets PasswordHistoryLength
        /// </summary>
        public int PasswordHistoryLength => int.Parse(this.getStringValue("PasswordHistorySize"));

        /// <summary>
        /// Gets PasswordProperties
        /// </summary>
        public PasswordPolicy PasswordProperties =>
            int.Parse(this.getStringValue("PasswordComplexity")) == 1
                ? PasswordPolicy.PasswordPolicyComplexity
                : PasswordPolicy.PasswordPolicyNone;

        /// <summary>
        /// The get string value.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string getStringValue(string key)
        {
            // Returns an empty string for a missing key, so callers using int.Parse or
            // double.Parse throw FormatException for any absent setting.
            string value;
            if (this.systemAccess.TryGetValue(key, out value))
            {
                return value;
            }

            return string.Empty;
        }

        /// <summary>
        /// explicit operator policy
        /// </summary>
        /// <param name="policy">
        /// The policy.
        /// </param>
        /// <returns>
        /// The <see cref="LocalPasswordPolicy"/>.
        /// </returns>
        public static explicit operator LocalPasswordPolicy(LocalPolicy policy) =>
            new LocalPasswordPolicy
                {
                    LockoutObservationWindow =
                        policy.LockoutObservationWindow,
                    LockoutDuration =
                        policy.LockoutDuration,
                    MaxPasswordAge =
                        policy.MaxPasswordAge,
                    MinPasswordAge =
                        policy.MinPasswordAge,
                    MinPasswordLength =
                        policy.MinPasswordLength,
                    PasswordHistoryLength =
                        policy.PasswordHistoryLength,
                    PasswordProperties =
                        policy.PasswordProperties.ToString(),
                    LockoutThreshold =
                        policy.LockoutThreshold
                };
    }
}
