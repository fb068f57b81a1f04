using System;
using System.Linq;
using Core.Extensions;
using Core.User.Common.Models;
using Core.User.Common.Utils;
using Newtonsoft.Json;
using Xunit;

namespace Telmevo.Tests
{
    public class UserCommonTests
    {
        [Fact]
        public void LogonAccountFormsAreLowerCaseAndCoverDomainAndMachine()
        {
            var formats = ServiceAccountsHelper.GetValidUsernameFormats("Corp.Example.com", "SvcSql");

            Assert.Contains("svcsql", formats);
            Assert.Contains(".\\svcsql", formats);
            Assert.Contains(Environment.MachineName.ToLower() + "\\svcsql", formats);
            Assert.Contains("corp.example.com\\svcsql", formats);
            Assert.Contains("svcsql@corp.example.com", formats);
            Assert.Contains("corp\\svcsql", formats);
            Assert.Empty(ServiceAccountsHelper.GetValidUsernameFormats("corp", null));
        }

        [Fact]
        public void CamelCaseLowersOnlyTheFirstWord()
        {
            Assert.Equal("orderTotal", "Order Total".ToCamelCase());
        }

        [Fact]
        public void GeneratedPasswordsMeetComplexity()
        {
            for (int i = 0; i < 50; i++)
            {
                var password = PasswordGenerator.GeneratePassword(12);
                Assert.Equal(12, password.Length);
                Assert.Contains(password, char.IsLower);
                Assert.Contains(password, char.IsUpper);
                Assert.Contains(password, char.IsDigit);
                Assert.Contains(password, c => !char.IsLetterOrDigit(c));
            }
        }

        [Fact]
        public void ServiceAccountResultsDoNotSendThePasswordBack()
        {
            var result = new ServiceAccountsUpdateResults(new ResetPasswords { userId = "u1", username = "svc", password = "Secret-1" }, "Windows Service", "MSSQL", true, null);

            Assert.DoesNotContain("Secret-1", JsonConvert.SerializeObject(result));
        }
    }
}
