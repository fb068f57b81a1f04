using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Core.MSAHelper;
using Telmevo.Agent.InstallerValidation;
using WindowsHost;
using Xunit;

namespace Telmevo.Tests
{
    /// <summary>The installer's calls: InstallValidation's checks on this closed network, and MSAHelper against the host model.</summary>
    public class InstallerCallsTests
    {
        private readonly InstallValidation _validation = new InstallValidation();

        [Fact]
        public void NetworkAvailabilityIsSuccessOnlyWhenTheMachineHasANetwork()
        {
            Assert.Equal(NetworkInterface.GetIsNetworkAvailable() ? Constants.Success : Constants.Failed, _validation.CheckNetworkAvailability());
        }

        [Fact]
        public async Task InternetAndStatusChecksReturnTheErrorWhenTheirHostsCannotBeReached()
        {
            Assert.False(_validation.CheckDnsResolution(Constants.InternetVerificationUrl));
            foreach (var result in new[] { await _validation.ValidateInternetResponse(), await _validation.ValidateWelbeNiaStatus() })
            {
                Assert.NotEqual(Constants.Success, result);
                Assert.DoesNotContain(Constants.FailedStatusCode, result);
                Assert.False(string.IsNullOrEmpty(result));
            }
        }

        [Fact]
        public void DnsResolutionIsTrueOnlyForAHostThatResolvesAndThrowsOnAMalformedUrl()
        {
            Assert.True(_validation.CheckDnsResolution("http://localhost:8080/path"));
            Assert.False(_validation.CheckDnsResolution("https://nohost.invalid"));
            Assert.Throws<UriFormatException>(() => _validation.CheckDnsResolution("not a url"));
        }

        /// <summary>Runs with a fresh host model, from a folder holding the sc.exe stand-in, as an installer runs from system32.</summary>
        private static void WithHostModel(Action body)
        {
            var folder = Path.Combine(Path.GetTempPath(), "msa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var model = Environment.GetEnvironmentVariable("TELMEVO_HOST_MODEL");
            var directory = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("TELMEVO_HOST_MODEL", Path.Combine(folder, "model.json"));
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                HostModel.Reload();
                body();
            }
            finally
            {
                Environment.CurrentDirectory = directory;
                Environment.SetEnvironmentVariable("TELMEVO_HOST_MODEL", model);
            }
        }

        [Fact]
        public void CreateAndInstallMSACreatesTheAccountForThisComputerAndInstallsIt()
        {
            WithHostModel(() =>
            {
                new MSAHelper("svc_telmevo", "corp.example.com").CreateAndInstallMSA();

                var v = Environment.OSVersion.Version;
                var msa = HostModel.Current.FindSam("svc_telmevo$");
                Assert.True(msa.Is(v.Major == 6 && v.Minor < 2 ? "msDS-ManagedServiceAccount" : "msDS-GroupManagedServiceAccount"));
                Assert.Contains("svc_telmevo", HostModel.Current.InstalledServiceAccounts);
                if (v.Major == 6 && v.Minor > 1)
                    AgentHost.WaitFor(() => HostModel.Current.Services.First(s => s.Name == "kdssvc").Triggers.SequenceEqual(new[] { "start/networkon" }), 30);

                // The account exists now, so creating it again is an error, not a success.
                Assert.Throws<InvalidOperationException>(() => new MSAHelper("svc_telmevo", "corp.example.com").CreateAndInstallMSA());
            });
        }

        [Fact]
        public void RemoveMSARemovesTheAccountFromTheDomain()
        {
            WithHostModel(() =>
            {
                var helper = new MSAHelper("svc_telmevo", "corp.example.com");
                helper.CreateAndInstallMSA();
                Assert.NotNull(HostModel.Current.FindSam("svc_telmevo$"));

                helper.RemoveMSA();

                Assert.Null(HostModel.Current.FindSam("svc_telmevo$"));
            });
        }
    }
}
