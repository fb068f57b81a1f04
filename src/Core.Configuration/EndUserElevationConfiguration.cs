/*
 * Turns the elevation credential provider on or off through registry writes and reports its state.
 * It also keeps branding values (logo, icon, company name) under the product's HKLM key. Images
 * are downloaded once into a local Logo folder, and only names that resolve inside that folder are
 * accepted.
 */
using Core.Constants;
using Core.RegistryHelper;
using Core.User.Common.Utils;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;

namespace Core.Configuration
{
	public class EndUserElevationConfiguration : Core.Configuration.IEndUserElevationConfiguration
	{
		public void SetEndUserElevationConfig(bool enabled)
		{
			Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper();

			if (enabled)
			{
				// Enabling registers a COM credential provider: an entry under Credential
				// Providers, a CLSID with its InprocServer32 DLL and Apartment threading, and a
				// Run entry. Then the tray app is launched for users who are already logged in.
				registryHelper.SetRegKeyValue(
					RegistryHive.LocalMachine,
					"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\Credential Providers\\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}",
					string.Empty,
					"WelbeNiaElevateCredentialProvider");

				registryHelper.SetRegKeyValue(
					RegistryHive.ClassesRoot,
					"CLSID\\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}",
					string.Empty,
					"WelbeNiaElevateCredentialProvider");

				registryHelper.SetRegKeyValue(
					RegistryHive.ClassesRoot,
					"CLSID\\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}\\InprocServer32",
					string.Empty,"WelbeNiaElevateCredentialProvider.dll");

				registryHelper.SetRegKeyValue(
					RegistryHive.ClassesRoot,
					"CLSID\\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}\\InprocServer32",
					"ThreadingModel",
					"Apartment");

				string installPath = registryHelper.GetRegValue("InstallPath");
				// InstallPath is concatenated directly, so it must end with a path separator.
				string elevateAppPath = installPath + "Telmevo.ElevateApp.exe";

				registryHelper.SetRegKeyValue(
					RegistryHive.LocalMachine,
					"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
					"TelmevoElevateApp",
					elevateAppPath);

				var userAccountHelper = new UserAccountHelper();
				userAccountHelper.LaunchTrayAppForLoggedInUsers();
			}
			else
			{
				// Disabling removes both provider keys and the Run value; no application is
				// stopped here.
				registryHelper.DeleteRegistry(RegistryHive.LocalMachine,
					"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\Credential Providers\\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}");
				registryHelper.DeleteRegistry(RegistryHive.ClassesRoot, "CLSID\\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}");
				
				registryHelper.DeleteRegistryValueIfExists(RegistryHive.LocalMachine,
					"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "TelmevoElevateApp");
			}
		}

		public void ProcessImage(string imageName)
		{
			ProcessImage(imageName, false);
		}

		public void ProcessIcon(string iconName)
		{
			ProcessImage(iconName, true);
		}

		private void ProcessImage(string imageName, bool isIcon)
		{
			Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper("SOFTWARE\\Telmevo Software");
			if (string.IsNullOrEmpty(imageName))
			{
				// An empty name removes the stored value; no file is deleted.
				registryHelper.DeleteRegistryValueIfExists(RegistryHive.LocalMachine, "SOFTWARE\\Telmevo Software", isIcon ? "icon" : "image");
			}
			else {
				string logoKeyValue = registryHelper.GetSystemRegValue("SOFTWARE\\Telmevo Software", isIcon ? "icon" : "image");
				// If the name matches the stored one, both the download and the registry write are
				// skipped.
				if (!imageName.Equals(logoKeyValue))
				{
					string logoPath = Core.Constants.Constants.AppDataLocal + "Logo";
					if (!Directory.Exists(logoPath))
							Directory.CreateDirectory(logoPath);
					string imagePath = GetPathInFolder(logoPath, imageName);
					// An existing file with the same name is reused rather than downloaded again.
					if (!File.Exists(imagePath))
					{
						using (WebClient wc = new WebClient())
						{
							// The trailing slash keeps the last path segment of the base. For
							// example, base .../logos with a.png resolves to .../logos/a.png;
							// without the slash it would be .../a.png.
							Uri baseUri = new Uri(registryHelper.GetSystemRegValue("SOFTWARE\\Telmevo Software", "TenantLogoPath") + "/");
							Uri relativeUri = new Uri(imageName, UriKind.Relative);
							Uri uri = new Uri(baseUri, relativeUri);
							wc.DownloadFile(uri, imagePath);
						}
					}
				// Written only after the download; a failed download throws first and leaves the
				// old value in place.
				registryHelper.SetRegKeyValue(RegistryHive.LocalMachine, "SOFTWARE\\Telmevo Software", isIcon ? "icon" : "image", imageName);
				}
			}
		}

		private static string GetPathInFolder(string folder, string fileName)
		{
			// The folder is normalized with one trailing separator, so a sibling such as Logo2
			// cannot pass the prefix test. For example, folder C:\x\Logo with name ..\a.png gives
			// C:\x\a.png, which is rejected.
			string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("The image name provided is not correct.");
			}
			return fullPath;
		}

		public void ProcessCompanyName(string companyName)
		{
			Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper("SOFTWARE\\Telmevo Software");
			// A null or empty company name leaves the stored value unchanged, unlike images, where
			// an empty name deletes it.
			if (!string.IsNullOrEmpty(companyName))
			{
				string companyNameKeyValue = registryHelper.GetSystemRegValue("SOFTWARE\\Telmevo Software", "companyName");
				if (!companyName.Equals(companyNameKeyValue))
				{
					registryHelper.SetRegKeyValue(RegistryHive.LocalMachine, "SOFTWARE\\Telmevo Software", "companyName", companyName);
				}
            }
        }
        public bool IsEndUserElevationEnabled()
		{
			Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper();
			string result = registryHelper.GetSystemRegValue(
				"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\Credential Providers\\{4519BA4E-7A9E-4460-BC6A-33AE715ECEF1}",
				string.Empty);
			// Enabled only when the provider key's default value equals the name written by
			// SetEndUserElevationConfig.
			return result.Equals("WelbeNiaElevateCredentialProvider");
		}

		public string GetLogoPath()
		{
			Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper("SOFTWARE\\Telmevo Software");
			string keyValue = registryHelper.GetSystemRegValue(
				"SOFTWARE\\Telmevo Software",
				"image");
			// The stored image name is combined with the Logo folder that ProcessImage downloads
			// into.
			return Path.Combine(Core.Constants.Constants.AppDataLocal + "Logo", keyValue);
		}

		public string GetIconPath()
		{
			Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper("SOFTWARE\\Telmevo Software");
			string keyValue = registryHelper.GetSystemRegValue(
				"SOFTWARE\\Telmevo Software",
				"icon");
			return Path.Combine(Core.Constants.Constants.AppDataLocal + "Logo", keyValue);
		}

		public string GetCompanyName()
		{
			Core.RegistryHelper.RegistryHelper registryHelper = new Core.RegistryHelper.RegistryHelper("SOFTWARE\\Telmevo Software");
			string keyValue = registryHelper.GetSystemRegValue(
				"SOFTWARE\\Telmevo Software",
				"companyName");
			return keyValue;
        }
	}
}
