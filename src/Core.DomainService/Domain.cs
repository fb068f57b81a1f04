/*
 * Queries and updates Active Directory and local Windows state for the machine it runs on. Domain
 * policy is read by a base-scope search of the current domain's root entry. ParseDomainPolicy and
 * the GetIntValue, GetStringValue and GetTicks readers turn the raw attribute values into a
 * CurrentDomainPolicy, and UpdateDomainPolicies writes four of those attributes back. The
 * machine's role is built from WMI checks for controller and membership plus the registry product
 * name; the WMI checks log their errors through the logger that Init supplies. Principal lookups
 * bind a PrincipalContext to the current domain and hand it to the caller.
 */
using Core.ADConnectHelper;
using Core.BaseException.Exceptions;
using Core.DomainService.Enum;
using Core.DomainService.Interfaces;
using Core.DomainService.Models;
using Core.EventLogger;
using Core.EventLogger.Enums;
using Core.RegistryHelper;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Management;

namespace Core.DomainService
{
    public class Domain : IDomainService
    {
        /// <summary>
        /// Set only through Init and used only by the catch blocks of the WMI checks; until Init
        /// supplies a logger it is null.
        /// </summary>
        private IEventLogger _eventLogger;

        public void Init(IEventLogger eventLogger)
        {
            // A null argument is ignored, so any earlier logger stays in place.
            if(eventLogger != null)
                _eventLogger = eventLogger;
        }

        #region policy attributes

        /// <summary>
        /// The directory search loads only these attributes. Any attribute ParseDomainPolicy reads
        /// must be listed here, or its Properties collection comes back empty: the integer and
        /// string readers then give 0 or an empty string, while GetTicks fails on index 0.
        /// </summary>
        public readonly string[] policyAttributes = new string[]
                                                    {
                                                        "maxPwdAge",
                                                        "minPwdAge", 
                                                        "minPwdLength",
                                                        "lockoutDuration",
                                                        "lockoutObservationWindow", 
                                                        "lockoutThreshold",
                                                        "pwdProperties", 
                                                        "pwdHistoryLength", 
                                                        "objectClass",
                                                        "distinguishedName"
                                                    };
        #endregion

        /// <summary>
        /// Retrieve ad connect status
        /// </summary>
        public bool ADConnectRunning => new ADConnectHelper.ADConnectHelper().IsADConnectRunning("");

        /// <summary>
        /// Get The Current Domain Policy
        /// </summary>
        public CurrentDomainPolicy GetCurrentDomainPolicy()
        {
            // The domain object, its root entry and the searcher are all disposed once the result
            // is parsed; parsing runs inside these using blocks because it still reads
            // currentDomain.Name.
            using (System.DirectoryServices.ActiveDirectory.Domain currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain())
            using (DirectoryEntry directoryEntry = currentDomain.GetDirectoryEntry())
            using (DirectorySearcher searcher = new DirectorySearcher(directoryEntry, "(objectClass=domainDNS)", this.policyAttributes, SearchScope.Base))
            {
                // Base scope tests only the domain root itself, so at most one entry can match the
                // domainDNS filter.
                SearchResult searchResult = searcher.FindOne();
                if (searchResult == null)
                    throw new ArgumentException("domainRoot is not a domainDNS object.");

                return ParseDomainPolicy(searchResult, currentDomain);
            }
        }

        ///<inheritdoc/>
        public bool IsDomainController()
        {
            var isDomainController = false;
            try
            {
                // DomainRole in Win32_ComputerSystem runs from 0 to 5, and 4 and 5 are the backup
                // and primary domain controller roles, hence the test for 4 or more below.
                string query = "SELECT DomainRole FROM Win32_ComputerSystem";
                using (var domainRoleLookup = new ManagementObjectSearcher(query))
                using (var domainRoles = domainRoleLookup.Get())
                foreach (ManagementObject domainRole in domainRoles)
                {
                    // The value is parsed from its string form, so a missing property or a parse
                    // failure lands in the catch block.
                    var role = int.Parse(domainRole["DomainRole"].ToString());
                    if (role >= 4)
                    {
                        isDomainController = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, from WMI or from parsing, is logged, and the method answers false
                // rather than throwing.
                var msg = $"Error while calling Windows Management Instrumentation. {e.Message}";
                _eventLogger.Log(msg, EventLogEntryType.Error, (int)LoggerCodes.WMIError);
            }

            return isDomainController;
        }

        ///<inheritdoc/>
        public string GetCurrentRole()
        {
            // Role table: a controller gives AD Server, a member server AD Member, a member
            // workstation AD Workstation, a standalone server Server, and anything else
            // Workstation. Example: a joined machine whose product name lacks Server gives AD
            // Workstation.
            var role = string.Empty;

            if (IsDomainController())
            {
                role = "AD Server";
            }
            else
            {
                // Membership and server checks run only when the machine is not a controller. A
                // WMI failure in IsDomainMember yields false, so a joined machine would then
                // report Server or Workstation.
                var isMember = IsDomainMember();
                var server = IsWindowsServer();

                if (!isMember)
                {
                    if (server)
                        role = "Server";
                    else
                        role = "Workstation";
                }
                else
                {
                    if (server)
                        role = "AD Member";
                    else
                        role = "AD Workstation";
                }
            }

            return role;
        }

        ///<inheritdoc/>
        public bool IsDomainMember()
        {
            var isMember = false;
            try
            {
                ManagementObject computer;
                // The object path selects this machine's Win32_ComputerSystem instance by its
                // NetBIOS name; Get loads its properties before the indexer reads them.
                using (computer = new ManagementObject($"Win32_ComputerSystem.Name='{Environment.MachineName}'"))
                {
                    computer.Get();
                    var partOfDomain = computer["PartOfDomain"];

                    // A null PartOfDomain counts as not joined.
                    isMember = partOfDomain != null && (bool)partOfDomain;
                }
            }
            catch (Exception e)
            {
                // As in IsDomainController, errors are logged and false is returned.
                var msg = $"Error while calling Windows Management Instrumentation. {e.Message}";
                _eventLogger.Log(msg, EventLogEntryType.Error, (int)LoggerCodes.WMIError);
            }

            return isMember;
        }

        ///<inheritdoc/>
        public bool IsWindowsServer()
        {
            // A case-sensitive substring match on the friendly name; an empty name, as when the
            // registry value is missing, gives false.
            return FriendlyServerName().Contains("Server");
        }

        ///<inheritdoc/>
        public string FriendlyServerName()
        {
            var name = string.Empty;
            // Reads the product name and the service-pack text from the local machine's
            // CurrentVersion key.
            var registry = new RegistryHelper.RegistryHelper();

            string keyName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            string productName = registry.GetLocalMachineRegValue(keyName, "ProductName");
            string sp = registry.GetLocalMachineRegValue(keyName, "CSDVersion");

            // Without a product name the result is empty, even if a service pack is recorded.
            if (!string.IsNullOrEmpty(productName))
            {
                // Adds the Microsoft prefix only when it is absent and appends the service pack
                // after a space. Example: ProductName Windows Server Standard with no CSDVersion
                // gives Microsoft Windows Server Standard.
                name = (productName.StartsWith("Microsoft") ? string.Empty : "Microsoft ") + productName +
                      (!string.IsNullOrEmpty(sp) ? " " + sp : string.Empty);
            }

            return name;
        }

        /// <summary>
        /// Parse the domain settings
        /// </summary>
        private CurrentDomainPolicy ParseDomainPolicy(SearchResult domain, System.DirectoryServices.ActiveDirectory.Domain currentDomain)
        {
            // Directory intervals are stored as negative 100-nanosecond tick counts, and GetTicks
            // converts them to positive spans; zero maps to TimeSpan.MaxValue, or for the minimum
            // password age to zero, as a change is then allowed at once.
            TimeSpan lockoutDuration = this.GetTicks(domain, "lockoutDuration", new TimeSpan?());
            TimeSpan maxPwdAge = this.GetTicks(domain, "maxPwdAge", new TimeSpan?());
            TimeSpan minPwdAge = this.GetTicks(domain, "minPwdAge", TimeSpan.Zero);
            TimeSpan lockoutObservationWindow = this.GetTicks(domain, "lockoutObservationWindow", new TimeSpan?());
            // Missing integer attributes read as 0, unlike the interval attributes above, which
            // must be present.
            int lockoutThreshold = this.GetIntValue(domain, "lockoutThreshold");
            int minPwdLength = this.GetIntValue(domain, "minPwdLength");
            int pwdHistoryLength = this.GetIntValue(domain, "pwdHistoryLength");
            // Kept as an enum member name such as DOMAIN_PASSWORD_COMPLEX, which
            // UpdateDomainPolicies can parse back.
            string passwordProperties = this.GetPasswordProperties(domain);
            string distinguishedName = this.GetStringValue(domain, "distinguishedName");
            // Name comes from the located domain object, so it is the DNS domain name, while
            // DistinguishedName is the directory path read from the search result.
            return new CurrentDomainPolicy()
            {
                LockoutDuration = lockoutDuration,
                MaxPasswordAge = maxPwdAge,
                MinPasswordAge = minPwdAge,
                LockoutObservationWindow = lockoutObservationWindow,
                LockoutThreshold = lockoutThreshold,
                MinPasswordLength = minPwdLength,
                PasswordHistoryLength = pwdHistoryLength,
                PasswordProperties = passwordProperties,
                Name = currentDomain.Name,
                DistinguishedName = distinguishedName
            };
        }

        /// <summary>
        /// Get the implied password settings
        /// </summary>
        private string GetPasswordProperties(SearchResult domain)
        {
            // Only bits 1 and 16 are tested, so a value with neither, such as 2 or 8, also gives
            // PasswordPolicyNone; when bit 1 is set, bit 16 is not reported.
            int pwdProperties = this.GetIntValue(domain, "pwdProperties");
            // The complexity bit comes first, then the clear-text bit. Example: 17 gives COMPLEX,
            // 16 gives STORE_CLEARTEXT and 0 gives PasswordPolicyNone.
            return (((Enum.PasswordPolicy)pwdProperties & Enum.PasswordPolicy.DOMAIN_PASSWORD_COMPLEX) == Enum.PasswordPolicy.DOMAIN_PASSWORD_COMPLEX
                     ? Enum.PasswordPolicy.DOMAIN_PASSWORD_COMPLEX
                     : (Enum.PasswordPolicy)pwdProperties & Enum.PasswordPolicy.DOMAIN_PASSWORD_STORE_CLEARTEXT).ToString();
        }

        /// <summary>
        /// Get the integer value of the settings
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        private int GetIntValue(SearchResult domain, string property)
        {
            var collection = domain.Properties;
            // Values are parsed from their string form, so any attribute readable as an Int32
            // works; an absent attribute yields 0.
            return collection[property].Count > 0 ? int.Parse(collection[property][0].ToString()) : 0;
        }

        /// <summary>
        /// Get the string value of the settings
        /// </summary>
        private string GetStringValue(SearchResult domain, string property)
        {
            var collection = domain.Properties;
            // Only the first value of a multi-valued attribute is returned; an absent attribute
            // gives an empty string.
            return collection[property].Count > 0 ? collection[property][0].ToString() : string.Empty;
        }

        /// <summary>
        /// Get the settings
        /// </summary>
        private TimeSpan GetTicks(SearchResult domain, string property, TimeSpan? defaultValue = null)
        {
            // defaultValue stands for zero when given; a missing attribute throws on index 0.
            long ticks = this.GetAbsValue(domain.Properties[property][0]);
            // Zero means never or none in these attributes, so it maps to TimeSpan.MaxValue unless
            // a default is given. Example: -36288000000000 ticks gives 42 days.
            return ticks > 0 ? TimeSpan.FromTicks(ticks) : defaultValue ?? TimeSpan.MaxValue;
        }

        /// <summary>
        /// Get the absolute value
        /// </summary>
        private long GetAbsValue(object longInt)
        {
            long result = 0;
            // A failed TryParse leaves result at 0, which GetTicks then treats as unset.
            if (Int64.TryParse(longInt.ToString(), out result))
            {
                // Math.Abs throws OverflowException on Int64.MinValue, whose magnitude no positive
                // Int64 can hold, so it is capped at Int64.MaxValue; TimeSpan.FromTicks of that
                // equals TimeSpan.MaxValue.
                if (result == Int64.MinValue)
                {
                    return Int64.MaxValue;
                }
                else
                {
                    return Math.Abs(result);
                }
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Update the domain policies
        /// </summary>
        public void UpdateDomainPolicies(DomainPasswordPolicy newPolicy)
        {
            // Any failure, including an unknown enum name or a rejected commit, is rethrown as
            // OperationException carrying only the inner message.
            try
            {
                using (System.DirectoryServices.ActiveDirectory.Domain currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain())
                using (DirectoryEntry directoryEntry = currentDomain.GetDirectoryEntry())
                {
                    // Only these four attributes are written; the interval attributes that
                    // GetCurrentDomainPolicy reads stay as they are.
                    directoryEntry.Properties["minPwdLength"].Value = newPolicy.MinPasswordLength;
                    directoryEntry.Properties["lockoutThreshold"].Value = newPolicy.LockoutThreshold;
                    // Enum.Parse accepts a member name or a number as text, so
                    // DOMAIN_PASSWORD_COMPLEX stores 1. The whole bitmask is replaced, so any bit
                    // not named in the string is cleared.
                    PasswordPolicy passwordProperties = (PasswordPolicy)System.Enum.Parse(typeof(PasswordPolicy), newPolicy.PasswordProperties);
                    directoryEntry.Properties["pwdProperties"].Value = passwordProperties;
                    directoryEntry.Properties["pwdHistoryLength"].Value = newPolicy.PasswordHistoryLength;
                    // All four changes are sent in one commit; nothing reaches the directory
                    // before this call.
                    directoryEntry.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                throw new OperationException("Unable to update account password policies: " + ex.Message);
            }
        }

        public string GetRootDN()
        {
            using (System.DirectoryServices.ActiveDirectory.Domain currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain())
            using (DirectoryEntry directoryEntry = currentDomain.GetDirectoryEntry())
            {
                // Directory attribute names are case-insensitive, so the lowercase name finds
                // distinguishedName.
                return directoryEntry.Properties["distinguishedname"][0].ToString();
            }
        }

        public PrincipalContext GetPrincipalContext(
            string container,
            string serviceUser = null,
            string servicePassword = null)
        {
            try
            {
                string domainName;
                // The domain object is disposed at once; only its name is kept to bind the
                // context.
                using (System.DirectoryServices.ActiveDirectory.Domain currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain())
                    domainName = currentDomain.Name;
                // Negotiate lets Kerberos or NTLM be chosen. With a null user and password the
                // context binds with the current principal's credentials, and container, when
                // given, roots searches and new principals under that path.
                var principalContext = new PrincipalContext(
                    ContextType.Domain,
                    domainName,
                    container,
                    ContextOptions.Negotiate,
                    serviceUser,
                    servicePassword);

                // The caller owns the returned context and must dispose it. Null is returned, and
                // the context disposed, when the bound context has no name.
                if (principalContext == null || string.IsNullOrEmpty(principalContext.Name))
                {
                    principalContext?.Dispose();
                    return null;
                }
                return principalContext;
            }
            catch (PrincipalServerDownException)
            {
                // Only a down or unreachable server is translated here; other binding errors pass
                // through unchanged.
                throw new OperationException("Server is down or not found.");
            }
        }

        public UserPrincipal FindUserPrincipal(
            string userName,
            string container,
            string serviceUser = null,
            string servicePassword = null)
        {
            try
            {
                // The context stays open with the returned principal, which saves and queries
                // groups through it.
                var principalContext = GetPrincipalContext(container, serviceUser, servicePassword);
                // Matches on the sAMAccountName, the pre-Windows 2000 logon name; when no account
                // matches, FindByIdentity returns null.
                return UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName);
            }
            catch (PrincipalOperationException ex)
            {
                // Only PrincipalOperationException is wrapped, keeping just its message.
                throw new OperationException(ex.Message);
            }
        }

        public bool IsConnectedToDomain()
        {
            bool result = false;
            try
            {
                // Connected means the current domain was located and its root entry created; any
                // exception in either step answers false.
                using (var currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain())
                {
                    using (currentDomain.GetDirectoryEntry())
                    {
                        result = true;
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        private const string AD_CONNECT_PROCESS = "miiserver";
        private const string SYNC_COMMAND = "Start-ADSyncSyncCycle -PolicyType Delta";
        private const string DEFAULT_ADCONNECT_PATH = @"C:\Program Files\Microsoft Azure AD Sync\";
    }
}
