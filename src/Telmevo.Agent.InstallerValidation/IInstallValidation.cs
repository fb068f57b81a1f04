namespace Telmevo.Agent.InstallerValidation
{
    using System.Threading.Tasks;

    /// <summary>
    /// Interface for installation validation methods.
    /// </summary>
    public interface IInstallValidation
    {
        /// <summary>
        /// Determines whether the network is available.
        /// </summary>
        string CheckNetworkAvailability();

        /// <summary>
        /// Validates the internet response.
        /// </summary>
        /// <returns>SUCCESS if the internet response is successful, or FAILED with the status code.</returns>
        Task<string> ValidateInternetResponse();

        /// <summary>
        /// Validates the WelbeNia Status.
        /// </summary>
        /// <returns>SUCCESS if the WelbeNia Status response is successful, or FAILED with the status code.</returns>
        Task<string> ValidateWelbeNiaStatus();

        /// <summary>
        /// Checks DNS resolution of the given URL.
        /// </summary>
        /// <param name="url">The URL to be resolved.</param>
        /// <returns>True if DNS resolution is successful, false if there is a DNS resolution error.</returns>
        bool CheckDnsResolution(string url);
    }
}
