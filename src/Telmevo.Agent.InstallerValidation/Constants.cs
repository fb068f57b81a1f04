/*
 * Holds the result strings and target addresses for the installer checks. InstallValidation
 * returns Success or Failed from the network check, sends a GET to each URL, and puts
 * FailedStatusCode before the status of any response that is not a success.
 */
namespace Telmevo.Agent.InstallerValidation
{
    /// <summary>
    /// Constants used in the installer validation.
    /// </summary>
    public class Constants
    {
        public const string Success = "SUCCESS";
        public const string Failed = "FAILED";
        /// <summary>
        /// Joined to the status code name with a colon, so a 503 reply gives "FAILED WITH STATUS
        /// CODE: ServiceUnavailable".
        /// </summary>
        public const string FailedStatusCode = "FAILED WITH STATUS CODE";

        /// <summary>
        /// Any success status from this address passes the check. If the request throws, the check
        /// returns the exception message instead of Failed.
        /// </summary>
        public const string InternetVerificationUrl = "https://google.com";
        public const string WelbeNiaStatusUrl = "https://status.vendor.example";

        public const string NetworkAvailabilityPass = "NetworkAvailability Passed";
        public const string NetworkAvailabilityFail = "The account or this computer, doesn't have network access, please verify the permissions or your network adapter.";
        public const string InternetAccessPass = "Internet Access Passed";
        public const string InternetAccessFail = "The account or this computer, doesn't have an internet connection to reach the internet, please confirm your internet connection or permissions.";
        public const string WelbeNiaStatusPass = "WelbeNia Status Passed";
        /// <summary>
        /// This message repeats the status URL, so keep it in step with WelbeNiaStatusUrl.
        /// </summary>
        public const string WelbeNiaStatusFail = "The installer could not ensure the availability of WelbeNia https://status.vendor.example please try again later.";
    }
}
