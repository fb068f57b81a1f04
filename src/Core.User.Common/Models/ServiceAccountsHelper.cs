using System;
using System.Collections.Generic;

namespace Core.User.Common.Models
{
    public static class ServiceAccountsHelper
    {
        /// <summary>
        /// The lower-case forms in which Windows may write the logon account of a service or a
        /// scheduled task: "user", ".\user", "machine\user" and, with a domain, "domain\user",
        /// "user@domain" and, for a DNS domain name, "netbios\user" with its first label. An
        /// empty domain gives the local forms only; an empty username gives none.
        /// </summary>
        public static string[] GetValidUsernameFormats(string domain, string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return new string[0];
            }

            var formats = new List<string>
            {
                username,
                $".\\{username}",
                $"{Environment.MachineName}\\{username}"
            };

            if (!string.IsNullOrEmpty(domain))
            {
                formats.Add($"{domain}\\{username}");
                formats.Add($"{username}@{domain}");
                int dot = domain.IndexOf('.');
                if (dot > 0)
                {
                    formats.Add($"{domain.Substring(0, dot)}\\{username}");
                }
            }

            return formats.ConvertAll(format => format.ToLower()).ToArray();
        }
    }
}
