namespace Telmevo.Agent.InstallerValidation
{
    using System;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Threading.Tasks;

    /// Implementation of the installation validation methods.
    public class InstallValidation : IInstallValidation
    {
        public Constants constants = new Constants();

        /// Checks if the network is available.
        /// <returns>SUCCESS if network is available, FAILED if not.</returns>
        public string CheckNetworkAvailability()
        {
            try
            {
                // True when any interface other than loopback or tunnel is up. It does not prove
                // the internet can be reached.
                return NetworkInterface.GetIsNetworkAvailable()
                    ? Constants.Success
                    : Constants.Failed;
            }
            catch (Exception e)
            {
                // The exception text is returned rather than thrown, so callers see it as a result
                // that is not Success.
                return e.Message;
            }
        }

        /// <summary>
        /// Validates the internet response.
        /// </summary>
        /// <returns>SUCCESS if the internet response is successful, or FAILED with the status code.</returns>
        public async Task<string> ValidateInternetResponse()
        {
            try
            {
                // A new client is made and disposed on each call, so no connection is kept between
                // checks.
                using (HttpClient httpClient = new HttpClient())
                {
                    using (HttpResponseMessage response = await httpClient.GetAsync(Constants.InternetVerificationUrl))
            {
                // Any non-2xx code is a failure, so a 503 gives "FAILED WITH STATUS CODE:
                // ServiceUnavailable". Timeouts and unreachable hosts land in the catch instead.
                return response.IsSuccessStatusCode ? Constants.Success : $"{Constants.FailedStatusCode}: {response.StatusCode}";
            }
        }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Validates the WelbeNia Status.
        /// </summary>
        /// <returns>SUCCESS if the WelbeNia Status response is successful, or FAILED with the status code.</returns>
        public async Task<string> ValidateWelbeNiaStatus()
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    using (HttpResponseMessage response = await httpClient.GetAsync(Constants.WelbeNiaStatusUrl))
            {
                return response.IsSuccessStatusCode ? Constants.Success : $"{Constants.FailedStatusCode}: {response.StatusCode}";
            }
        }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Checks DNS resolution of the given URL.
        /// </summary>
        /// <param name="url">The URL to be resolved.</param>
        /// <returns>True if DNS resolution is successful, false if there is a DNS resolution error.</returns>
        public bool CheckDnsResolution(string url)
        {
            try
            {
                // Null, malformed or relative input throws here. That exception is not caught
                // below.
                Uri uri = new Uri(url);
                // The result is discarded. Only whether the lookup throws matters.
                _ = System.Net.Dns.GetHostEntry(uri.Host);
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Only a failed lookup gives false. Other exceptions reach the caller.
                return false;
            }
        }
    }
}
