/*
 * Toggles a Windows credential provider by writing or deleting its Credential Providers and CLSID
 * registry keys. It reports the provider as enabled by reading back the default value it writes.
 * It also keeps a logo image in a local Logo folder, downloading the image when it is not already
 * present and recording its name in the registry. Each method creates its own RegistryHelper, so
 * calls share no state beyond the registry and the disk.
 */
using Core.Constants;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;

namespace Core.Configuration
{
    public class PasswordlessConfiguration : IPasswordlessConfiguration
    {
        public void SetPasswordlessConfig(bool enabled)
        {
            RegistryHelper.RegistryHelper registryHelper = new RegistryHelper.RegistryHelper();
            if (enabled)
            {
                // Lists the provider under the system credential providers key, with the provider
                // name as the key's default value.
                registryHelper.SetRegKeyValue(RegistryHive.LocalMachine,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}", string.Empty,
                    "WelbeNiaCredentialProvider");
                registryHelper.SetRegKeyValue(RegistryHive.ClassesRoot,
                    @"CLSID\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}", string.Empty,
                    "WelbeNiaCredentialProvider");
                // The COM class entry points its in-process server at the provider DLL.
                registryHelper.SetRegKeyValue(RegistryHive.ClassesRoot,
                    @"CLSID\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}\InprocServer32", string.Empty, "WelbeNiaCredentialProvider.dll");
                // Sets the standard COM value that loads the in-process server in a
                // single-threaded apartment.
                registryHelper.SetRegKeyValue(RegistryHive.ClassesRoot, 
                    @"CLSID\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}\InprocServer32", "ThreadingModel", "Apartment");
            }
            else
            {
                // Disabling removes the credential providers entry and the CLSID key written
                // above.
                registryHelper.DeleteRegistry(RegistryHive.LocalMachine,
                   @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}");
                registryHelper.DeleteRegistry(RegistryHive.ClassesRoot,
                    @"CLSID\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}");
            }
        }

        public void ProcessImage(string imageName)
        {
            var registryHelper = new RegistryHelper.RegistryHelper(@"SOFTWARE\Telmevo Software");
            // A null or empty name deletes the stored image value instead.
            if (!string.IsNullOrEmpty(imageName))
            {
                var currentImage = registryHelper.GetSystemRegValue(@"SOFTWARE\Telmevo Software", "image");
                // An unchanged name causes no disk or network work.
                if (!imageName.Equals(currentImage))
                {
                    var path = Core.Constants.Constants.AppDataSystemProfile + "Logo";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    // The base path gets exactly one trailing separator, so the prefix check
                    // rejects both ".." escapes and sibling folders such as "Logo2".
                    var basePath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    var imagePath = Path.GetFullPath(Path.Combine(basePath, imageName));
                    if (!imagePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("Image name must refer to a file inside the logo folder.", nameof(imageName));
                    }

                    // An existing file is reused as-is, without downloading it again.
                    if(!File.Exists(imagePath))
                    {
                        using (WebClient client = new WebClient())
                        {
                            Uri baseUri = new Uri(registryHelper.GetSystemRegValue(@"SOFTWARE\Telmevo Software", "TenantLogoPath") + "/");
                            Uri relativeUri = new Uri(imageName, UriKind.Relative);
                            Uri absoluteUri = new Uri(baseUri, relativeUri);
                            client.DownloadFile(absoluteUri, imagePath);
                        }
                    }
                    // The name is stored only after a successful download, because a failed
                    // download throws before this line.
                    registryHelper.SetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\Telmevo Software",
                            "image", imageName);
                }
            }
            else
            {
                registryHelper.DeleteRegistryValueIfExists(RegistryHive.LocalMachine,
                    @"SOFTWARE\Telmevo Software", "image");
            }
        }

        public bool IsPasswordlessEnabled()
        {
            var registryHelper = new RegistryHelper.RegistryHelper();
            var credentialProvider = registryHelper.GetSystemRegValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{67D6B25B-3419-4C60-A4B5-A7CE535AD300}", string.Empty);
            // The provider counts as enabled only when the default value matches the provider name
            // exactly.
            return credentialProvider.Equals("WelbeNiaCredentialProvider");
        }
    }
}
