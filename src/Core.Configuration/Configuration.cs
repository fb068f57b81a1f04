/*
 * Keeps the agent's settings in memory and stores them as an XML document, encrypted, in
 * Config.binx under the application path. Init must run first: it creates the XmlDocument, reads
 * fallback messaging URI and port from the app config, then LoadConfig reads the file through
 * FileConfig, decrypts it through ConfigurationSecurity, and copies the Auth and Servers
 * attributes into properties. The Set* methods only change properties. Save writes them back into
 * the same XmlDocument, encrypts and rewrites the file, then reloads it. A few values come from
 * the registry instead of the file, such as the unique agent id and an environment-based API URI.
 */
using Core.Constants;
using Core.RegistryHelper;
using Microsoft.Win32;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Xml;
using Core.EventLogger;
using Core.EventLogger.Enums;

namespace Core.Configuration
{
	public class Configuration : IConfiguration
	{
		private IEventLogger _eventLogger;
		private string _appPath;
		private string _qpUniqueAgentId;
		/// <summary>
		/// Replaced in Init by the app config msgPort when it parses as an int; Save writes it
		/// whenever MessagingPort is 0.
		/// </summary>
		private int _defaultMessagingPort = 6379;
		/// <summary>
		/// Copied into MessagingWaitToReconnect on every load; no attribute in the file overrides
		/// it.
		/// </summary>
		private readonly int DEFAULT_MESSAGING_WAIT_RECONNECT = 5000;
		/// <summary>
		/// One document is reused across loads so Save can edit the loaded nodes in place; it stays
		/// null until Init has run.
		/// </summary>
		private XmlDocument _configXmlFile;
		/// <summary>
		/// Guards the one-time setup in Init and records whether the last load succeeded.
		/// </summary>
		private bool _isConfigLoaded;
		/// <summary>
		/// App config msgUri, written by Save when MessagingUri is empty.
		/// </summary>
		private string _defaultMessagingURI;

		public string AppPath
		{
			get
			{
				// A null or empty path falls back to the process base directory, so Config.binx
				// sits next to the executable unless a path is set.
				if (string.IsNullOrEmpty(_appPath))
				{
					return _currentDirectory;
				}
				return _appPath;
			}
			set
			{
				_appPath = value;
			}
		}
		public string qpUniqueAgentId
		{
			get
			{
				// Reads the registry on every access and does not create a value when none exists,
				// unlike QpUniqueAgentId.
				return new Core.RegistryHelper.RegistryHelper("SOFTWARE\\Telmevo Identifier\\Telmevo Agent Id").GetRegValue("QpUniqueAgentId");
			}
			set
			{
				_qpUniqueAgentId = value;
			}
		}
		public bool IsDomainController
		{
			get
			{
				// Exact, case-sensitive comparison, like the other role checks below.
				return AgentRole.Equals("AD Server");
			}
		}
		public string DatabaseConnectionString
		{
			get
			{
				// The {0} placeholder is left for the caller to fill with a directory.
				return "Data Source = {0}QpAgent.db";
			}
		}
		
		public string Password { get; set; }
		public Guid AgentId { get; set; }
		public string MessagingUri { get; set; }
		public int MessagingPort { get; set; }
		public int? MinReconnectionDelay { get; set; }
		public int? MaxReconnectionDelay { get; set; }
		public int? MaxReconnectionAttempts { get; set; }
		public string MessagingPassword {get; set; }
		public int MessagingWaitToReconnect {get; set; }
		public int MessagingKeepAlive {get; set; }


		public string ApiUri {get; set;}
		public string ServerName
		{
			get
			{
				return Environment.MachineName;
			}
		}
		public string WindowsVersion
		{
			get
			{
				return GetWindowsVersion();
			}
		}
		public string AgentRole { get; set; }
		public string Region { get; set; }
		public bool ADEnabled
		{
			get
			{
				// True for the three AD roles only; any other role string gives false.
				return AgentRole.Equals("AD Server") ||
					AgentRole.Equals("AD Member") ||
					AgentRole.Equals("AD Workstation");
			}
		}
		public bool ADWorkstation
		{
			get
			{
				return AgentRole.Equals("AD Workstation");
			}
		}

		/// <summary>
		/// The first read on a machine may generate a GUID and store it in the registry.
		/// </summary>
		public string QpUniqueAgentId { get { return SetupQpUniqueAgentId(); } }
		public bool IsOusFileExist
		{
			get
			{
				return File.Exists(_configOUsFilePath);
			}
		}
		public string GetOusFilePath
		{
			get
			{
				return _configOUsFilePath;
			}
		}
		public bool IsSecurityGroupsFileExist
		{
			get
			{
				return File.Exists(_configSecurityGroupsFilePath);
			}
		}
		public string GetSecurityGroupsFilePath
		{
			get
			{
				return _configSecurityGroupsFilePath;
			}
		}
		public string UseCustomMSA 
		{
			get {
				// A value set on this instance wins; otherwise the registry is read on each
				// access.
				if (string.IsNullOrEmpty(_useCustomMSA))
				{
					return new Core.RegistryHelper.RegistryHelper().GetRegValue("UseCustomMSA");
				}
				return this._useCustomMSA;
			}
			set {
				_useCustomMSA = value;
			}
		}

		private string _configPath
		{
			get
			{
				return Path.Combine(AppPath, "Config.binx");
			}
		}
		private string _configOUsFilePath
		{
			get
			{
				return Path.Combine(ConfigurationConstants.LocalPath, "OrganizationalUnits.txt");
			}
		}
		private string _configSecurityGroupsFilePath
		{
			get
			{
				return Path.Combine(ConfigurationConstants.LocalPath, "SecurityGroups.txt");
			}
		}
		private bool _isCurrentDomainValid
		{
			get
			{
				return
					AppDomain.CurrentDomain != null &&
					AppDomain.CurrentDomain.BaseDirectory != null;
			}
		}
		private string _currentDirectory
		{
			get
			{
				if (!_isCurrentDomainValid)
				{
					// Used when no AppDomain base directory is available: the folder of the
					// executing assembly.
					return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				}
				return AppDomain.CurrentDomain.BaseDirectory;
			}
		}
		/// <summary>
		/// Passed to DecryptData for the password-based fallback decryption.
		/// </summary>
		private static readonly string _keyPassword = "KEY_PASSWORD_PLACEHOLDER";

		private string _useCustomMSA;

		public string GetConfigFilePath()
		{
			return _configPath;
		}

		public string GetKeyPassword()
		{
			return _keyPassword;
		}

		public bool Init(IEventLogger eventLogger)
		{
			// A null logger keeps any logger from an earlier call.
			if (eventLogger != null)
			{
				_eventLogger = eventLogger;
			}
			if (!_isConfigLoaded)
			{
				_configXmlFile = new XmlDocument();
				if (_isCurrentDomainValid)
				{
					// Sets DataDirectory so that |DataDirectory| in ADO.NET connection strings
					// resolves to the base directory.
					AppDomain.CurrentDomain.SetData("DataDirectory", AppDomain.CurrentDomain.BaseDirectory);
				}
				_defaultMessagingURI = GetDefaultValue("msgUri");
				string defaultPort = GetDefaultValue("msgPort");
				// A missing or unparsable msgPort leaves the port at 6379.
				if (int.TryParse(defaultPort, out int messagingPort))
				{
					_defaultMessagingPort = messagingPort;
				}
			}
			// Runs on every call, so calling Init again also reloads the file.
			_isConfigLoaded = LoadConfig();
			// Returns true only when a logger exists and the load succeeded.
			return _eventLogger != null && _isConfigLoaded;
		}


		public bool ReloadConfig()
		{
			_isConfigLoaded = LoadConfig();
			return _isConfigLoaded;
		}

		public bool Save()
		{
			// Requires a successful earlier load that produced a /Data root with Auth and Servers
			// children.
			XmlNode dataNode = _configXmlFile.DocumentElement.SelectSingleNode("/Data");
			XmlNode authNode = dataNode.SelectSingleNode("Auth");

			SetAttribute(authNode, "password", Password);
			SetAttribute(authNode, "agentId", AgentId.ToString());
			SetAttribute(authNode, "agentRole", AgentRole);

			XmlNode serversNode = dataNode.SelectSingleNode("Servers");
			// Empty values fall back to the defaults. For example, after SetServersValues sets
			// MessagingPort to 0, the port written is the app config msgPort, or 6379 if there is
			// none.
			string messagingUri = string.IsNullOrEmpty(MessagingUri) ? _defaultMessagingURI : MessagingUri;
			var messagingPort = (MessagingPort == 0) ? _defaultMessagingPort : MessagingPort;
			SetAttribute(serversNode, "msgUri", messagingUri);
			SetAttribute(serversNode, "msgPort", messagingPort.ToString());
			SetAttribute(serversNode, "msgPassword", MessagingPassword);
			SetAttribute(serversNode, "msgKeepAlive", MessagingKeepAlive.ToString());
			SetAttribute(serversNode, "apiUri", ApiUri);
			SetAttribute(serversNode, "region", Region);

			// Writes the file, then re-reads it so the properties match what was stored.
			return SaveAndReloadConfig();
		}

		public bool SetServersValues(string messagingUri, string apiUri, string region)
		{
			if (string.IsNullOrEmpty(messagingUri))
			{
				throw new ArgumentException("Socket configuration provided is not correct.");
			}
			MessagingUri = messagingUri;
			ApiUri = apiUri;
			// Port, password and keep-alive are reset, so the next Save writes the default port
			// and empty or zero values.
			MessagingPort = 0;
			MessagingPassword = "";
			MessagingKeepAlive = 0;
			Region = region;
			return true; 
		}
		public bool SetRole(string agentRole)
		{
			// The role must exactly match an entry from AgentRoles.GetRoles(); a null, empty or
			// unknown role throws.
			if (string.IsNullOrEmpty(agentRole) || AgentRoles.GetRoles().FirstOrDefault((string x) => x == agentRole) == null)
			{
				throw new ArgumentException("The agent role provided is not correct");
			}
			AgentRole = agentRole;
			return true;
		}
		public bool SetMessagingUri(string messagingUri)
		{
			if (string.IsNullOrEmpty(messagingUri))
			{
				throw new ArgumentException("The socket uri provided is not correct");
			}
			MessagingUri = messagingUri;
			return true;
		}
		public bool SetReconnectionInterval(int? minRecconectionInterval, int? maxRecconectionInterval, int? maxReconnectionAttempts)
		{
			// These three values are neither written by Save nor set by LoadConfigurationValues.
			// They exist only in memory on this instance.
			MinReconnectionDelay = minRecconectionInterval;
			MaxReconnectionDelay = maxRecconectionInterval;
			MaxReconnectionAttempts = maxReconnectionAttempts;
			return true;
		}


		public bool SetUserCredentials(string password, Guid agentId, string agentRole)
		{
			// Only the password and id are checked; agentRole is stored without the validation
			// SetRole applies.
			if (string.IsNullOrEmpty(password) || agentId == Guid.Empty)
			{
				throw new ArgumentException("The Token/UserId provided are not correct.");
			}
			Password = password;
			AgentId = agentId;
			AgentRole = agentRole;
			return true;
		}

		public void ConfigureSentryScope()
		{
			// Tag values are read when this runs; reading QpUniqueAgentId may create the registry
			// id.
			Sentry.SentrySdk.ConfigureScope((scope) =>
			{
				scope.SetTag("qpUniqueAgentId", QpUniqueAgentId);
				scope.SetTag("guid", AgentId.ToString());
				scope.SetTag("region", Region);
				scope.SetTag("serverName", ServerName);
				scope.SetTag("agentRole", AgentRole);
				scope.SetTag("windowsVersion", WindowsVersion);
				scope.User = new Sentry.SentryUser
				{
					Username = QpUniqueAgentId
				};
			});
		}
		private bool SaveAndReloadConfig()
		{
			// When the write fails, the in-memory document keeps its edits but the file and
			// _isConfigLoaded are left unchanged.
			if (!SaveConfigXml(_configXmlFile.OuterXml))
			{
				return false;
			}
			_isConfigLoaded = LoadConfig();
			return _isConfigLoaded;
		}
		private bool LoadConfig()
		{
			// Any read, parse or mapping failure is logged and returns false. Properties set
			// before the failure keep their new values.
			try
			{
				string configValue = ReadConfig();
				// After a decryption error ReadConfig returns an empty string, and LoadXml throws
				// on it, so the failure is reported here.
				_configXmlFile.LoadXml(configValue);
				LoadConfigurationValues();
			}
			catch (Exception e)
			{
				Trace.Indent();
				string message = string.Format("Error loading the configuration file. {0}", e.Message);
				Trace.WriteLine(message, "Error");
				_eventLogger?.Log(message, EventLogEntryType.Error, 10020);
				return false;
			}
			return true;
		}
		private string ReadConfig()
		{
			try
			{
				string configText = FileConfig.Read(_configPath);
				if (string.IsNullOrEmpty(configText))
				{
					// A missing or header-only file is replaced by the default document, whose
					// plain text is used directly.
					return CreateNewConfig();
				}
				return ConfigurationSecurity.DecryptData(configText, _keyPassword);
			}
			catch (NotSupportedException)
			{
				// An unsupported header is rethrown and handled by LoadConfig's catch.
				throw;
			}
			catch (Exception e)
			{
				Trace.Indent();
				string message = string.Format("Error decrypting configuration file. {0}", e.Message);
				Trace.WriteLine(message, "Error");
				_eventLogger.Log(message, EventLogEntryType.Error, 10020);
			}
			return string.Empty;
		}

		private string GetWindowsVersion()
		{
			string version = "";
			try
			{
				using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
				{
					using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
					{
						// When WMI returns several instances, the Caption of the last one is kept.
						foreach (ManagementObject managementObject in managementObjectCollection)
						{
							version = string.Format("{0}", managementObject.Properties["Caption"].Value);
							managementObject.Dispose();
						}
					}
				}
			}
			catch (Exception e)
			{
				// If WMI fails, the ProductName from the registry is used instead.
				version =
							   new Core.RegistryHelper.RegistryHelper()
								   .GetSystemRegValue("SOFTWARE\\WOW6432Node\\Microsoft\\Windows NT\\CurrentVersion\\",
											"ProductName");
				string message = string.Format("Error while calling Windows Management Instrumentation. {0}", e.Message);
				_eventLogger.Log(message, EventLogEntryType.Error, (int)LoggerCodes.WMIError);
			}
			return version;
		}

		private void LoadConfigurationValues()
		{
			try
			{
				XmlNode dataNode = _configXmlFile.DocumentElement.SelectSingleNode("/Data");
				XmlNode authNode = dataNode.SelectSingleNode("Auth");
				Password = GetAttributeValue(authNode, "password");
				Guid agentId = Guid.Empty;
				// An unparsable or missing agentId becomes Guid.Empty.
				Guid.TryParse(GetAttributeValue(authNode, "agentId"), out agentId);
				AgentId = agentId;
				string agentRole = GetAttributeValue(authNode, "agentRole");
				// Only a missing attribute defaults to "AD Server". The default document has
				// agentRole="", so a freshly created file gives an empty role and
				// IsDomainController is false.
				AgentRole = (agentRole ?? "AD Server");

				XmlNode serversNode = dataNode.SelectSingleNode("Servers");
				MessagingUri = GetAttributeValue(serversNode, "msgUri");
				string portValue = GetAttributeValue(serversNode, "msgPort");
				// An empty port leaves MessagingPort at its previous value; non-numeric text sets
				// it to 0.
				if (!string.IsNullOrEmpty(portValue))
				{
					int messagingPort;
					int.TryParse(portValue, out messagingPort);
					MessagingPort = messagingPort;
				}
				MessagingPassword = (GetAttributeValue(serversNode, "msgPassword") ?? "");
				string keepAliveValue = GetAttributeValue(serversNode, "msgKeepAlive");
				if (!string.IsNullOrEmpty(keepAliveValue))
				{
					int messagingKeepAlive;
					int.TryParse(keepAliveValue, out messagingKeepAlive);
					MessagingKeepAlive = messagingKeepAlive;
				}
				this.MessagingWaitToReconnect = DEFAULT_MESSAGING_WAIT_RECONNECT;
				string apiUri = string.Empty;
				Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper("SOFTWARE\\Telmevo Software");
				string environment = registryHelper.GetRegValue("Environment");
				// A registry Environment value overrides the file's apiUri with a host built from
				// the lowercased environment name.
				if (string.IsNullOrEmpty(environment))
				{
					apiUri = GetAttributeValue(serversNode, "apiUri");
				}
				else
				{
					apiUri = $"https://{environment.ToLower()}-api.gettelmevo.example";
				}
				ApiUri = apiUri;
				string region = GetAttributeValue(serversNode, "region");
				// An empty or missing region falls back to DEFAULT_REGION.
				if (string.IsNullOrEmpty(region)) {
					region = Core.Constants.Constants.DEFAULT_REGION;
				}
				this.Region = region;

			}
			catch (Exception e)
			{
				_eventLogger.Log(e.Message, EventLogEntryType.Error, 10021);
				// Rethrown so LoadConfig reports the load as failed.
				throw e;
			}
		}
		private string GetAttributeValue(XmlNode node, string attribute)
		{
			// Returns null for a missing node or attribute; an attribute with an empty value
			// returns "".
			if (node == null || node.Attributes[attribute] == null)
			{
				return null;
			}
			return node.Attributes[attribute].Value;
		}
		private string CreateNewConfig()
		{
			string defaultConfig = GetDefaultConfig();
			// The result of the write is ignored, so the default text is returned even if saving
			// failed.
			SaveConfigXml(defaultConfig);
			return defaultConfig;
		}
		private bool SaveConfigXml(string xml)
		{
			try
			{
				// Every write uses DPAPI; the password-based path is only used for reading.
				string encrypted = ConfigurationSecurity.EncryptData(xml);
				FileConfig.Save(_configPath, encrypted);
			}
			catch (Exception e)
			{
				Trace.Indent();
				string message = string.Format("Error saving configuration file. {0}", e.Message);
				Trace.WriteLine(message, "Error");
				_eventLogger.Log(message, EventLogEntryType.Error, 10020);
				return false;
			}
			return true;
		}

		private string GetDefaultConfig()
		{
			StringBuilder stringBuilder = new StringBuilder();
			// The XML declaration carries an empty standalone value, so none is written.
			stringBuilder.AppendLine(new XmlDocument().CreateXmlDeclaration("1.0", "utf-8", "").OuterXml);
			stringBuilder.AppendLine("<Data>");
			stringBuilder.AppendLine("<Auth password=\"\" agentId=\"\" agentRole=\"\"/>");
			stringBuilder.AppendLine("<Servers msgUri=\"\" msgPort=\"\" msgPassword=\"\" msgKeepAlive=\"\" apiUri=\"\" region=\"\"/>");
			stringBuilder.AppendLine("</Data>");
			return stringBuilder.ToString();
		}
		private string GetDefaultValue(string key)
		{
			try
			{
				// Reads the defaultSettings section of the app config; a missing section or any
				// error yields null.
				NameValueCollection nameValueCollection = ConfigurationManager.GetSection("defaultSettings") as NameValueCollection;
				if (nameValueCollection != null)
				{
					return nameValueCollection[key];
				}
				return null;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return null;
			}
		}
		private void SetAttribute(XmlNode node, string nodeName, string value)
		{
			// Updates an existing attribute, or creates one when the loaded document lacks it.
			if (node.Attributes[nodeName] != null)
			{
				node.Attributes[nodeName].Value = value;
				return;
			}
			XmlAttribute xmlAttribute = _configXmlFile.CreateAttribute(nodeName);
			xmlAttribute.Value = value;
			node.Attributes.SetNamedItem(xmlAttribute);
		}
		private string SetupQpUniqueAgentId()
		{
			string agentId = string.Empty;
			try
			{
				Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper("SOFTWARE\\Telmevo Identifier\\Telmevo Agent Id");
				string regValue = registryHelper.GetRegValue("QpUniqueAgentId");
				if (!string.IsNullOrEmpty(regValue))
				{
					agentId = regValue;
				}
				else
				{
					// Creates the value only if it is absent, then reads back whatever the
					// registry now holds.
					registryHelper.SetRegKeyValueIfNotExists("QpUniqueAgentId", Guid.NewGuid().ToString());
					agentId = registryHelper.GetRegValue("QpUniqueAgentId");
				}
			}
			catch (Exception e)
			{
				// On failure the id returned is an empty string.
				_eventLogger.Log(
					$"Failing to create Unique Agent Identifier {e.Message}",
					EventLogEntryType.Error,
					4005);
            }
			return agentId;
		}
	}
}
