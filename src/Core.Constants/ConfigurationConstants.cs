/*
 * Gathers the names the agent uses to store and read its configuration: config file names and the
 * folder they sit in, attribute and XML node names, messages for load, decrypt and save failures,
 * and registry paths for the agent id, environment and credential provider setup. Registry paths
 * hold single backslashes whether written escaped or verbatim.
 */
namespace Core.Constants
{
    public class ConfigurationConstants
    {
        public const string CONFIG_FILENAME = "Config.binx";
        /// <summary>
        /// Copied from Constants.AppDataSystemProfile when this class is first initialized; a later
        /// change to that field does not reach this one.
        /// </summary>
        public static string LocalPath = Constants.AppDataSystemProfile;
        public const string MESSAGING_URI_ATTR_NAME = "msgUri";
        public const string MESSAGING_PORT_ATTR_NAME = "msgPort";
        public const string MESSAGING_PASSWORD_ATTR_NAME = "msgPassword";
        public const string MESSAGING_KEEP_ALIVE_ATTR_NAME = "msgKeepAlive";
        public const string PASSWORD_ATTR_NAME = "password";
        public const string AGENTID_ATTR_NAME = "agentId";
        public const string API_URI = "apiUri";
        public const string AGENT_ROLE = "agentRole";
        public const string REGION = "region";
        public const string CONFIG_FILENAME_DEV = "Config.xml";
        public const string ORGANIZATIONAL_UNITS = "OrganizationalUnits.txt";
        public const string SECURITY_GROUPS = "SecurityGroups.txt";
        public const string ConfigurationTokenUserIdError = "The Token/UserId provided are not correct.";
        public const string ConfigurationSocketConfigError = "Socket configuration provided is not correct.";
        public const string ConfigurationAgentRoleError = "The agent role provided is not correct";        
        public const string ConfigurationSocketUriError = "The socket uri provided is not correct";
        /// <summary>
        /// Load, decrypt and save messages each take one value in {0}; the four messages above take
        /// none.
        /// </summary>
        public const string ConfigurationLoadConfigError = "Error loading the configuration file. {0}";
        public const string ConfigurationDecriptingConfigError = "Error decrypting configuration file. {0}";        
        public const string ConfigurationSavingConfigError = "Error saving configuration file. {0}";
        /// <summary>
        /// Registry path under WOW6432Node, the 32-bit registry view on 64-bit Windows; ProductName
        /// below names a value under this key.
        /// </summary>
        public const string ConfigurationWindowsCurrentVersionPath = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows NT\\CurrentVersion\\";
        public const string ConfigurationWindowsCurrentVersionProductName = "ProductName";
        /// <summary>
        /// The leading slash makes this an absolute XPath to the root element named Data; Auth and
        /// Servers, as bare names, select children relative to whatever node they are applied to.
        /// </summary>
        public const string ConfigurationXMLFileDataNode = "/Data";
        public const string ConfigurationXMLFileAuthNode = "Auth";    
        public const string ConfigurationXMLFileServersNode = "Servers";
        /// <summary>
        /// Key path and value name for the stored unique agent id; the matching error message takes
        /// one value in {0}.
        /// </summary>
        public const string AgentIdResourcePath = "SOFTWARE\\Telmevo Identifier\\Telmevo Agent Id";
        public const string AgentIdResourceId = "QpUniqueAgentId";
        public const string AgentIdErrorMessage = "Failing to create Unique Agent Identifier {0}";
        public const string AgentEnvironmentPath = "SOFTWARE\\Telmevo Software";
        public const string AgentEnvironmentResource = "Environment";
        public const string TelmevoSoftware = "Telmevo Software";
        public const string TenantLogoPath = "TenantLogoPath";     

        // Passwordless Settings    
        public const string PasswordlessConfigSubkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}";
        /// <summary>
        /// Together with the subkey above, named by the provider's class id, these follow the
        /// standard COM in-process server layout: a CLSID key, its InprocServer32 subkey and a
        /// ThreadingModel of Apartment.
        /// </summary>
        public const string PasswordlessValue = "WelbeNiaCredentialProvider";
        public const string PasswordlessDllValue = "WelbeNiaCredentialProvider.dll";
        public const string PasswordlessCLSIDPath = @"CLSID\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}";
        public const string PasswordlessInprocServerPath = @"CLSID\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}\InprocServer32";
        public const string PasswordlessCLSKey = "ThreadingModel";
        public const string PasswordlessCLSValue = "Apartment";

        // End User Elevation Settings
        public const string EndUserElevationConfigSubkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}";
        /// <summary>
        /// Same layout as the passwordless block, under a different class id, for a second
        /// credential provider.
        /// </summary>
        public const string EndUserElevationValue = "WelbeNiaElevateCredentialProvider";
        public const string EndUserElevationDllValue = "WelbeNiaElevateCredentialProvider.dll";
        public const string EndUserElevationCLSIDPath = @"CLSID\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}";
        public const string EndUserElevationInprocServerPath = @"CLSID\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}\InprocServer32";
        public const string EndUserElevationCLSKey = "ThreadingModel";
        public const string EndUserElevationCLSValue = "Apartment";

        // Elevation Application Settings
        public const string RunRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string RunRegistryKey = "TelmevoElevateApp";
    }
}
