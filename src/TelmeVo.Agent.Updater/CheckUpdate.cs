/*
 * Checks the backend for a newer agent version, downloads the installer, confirms its SHA-256 sum
 * with the backend and runs it silently. CheckAndVerifyUpdate drives the flow: it reads the
 * installed TelmevoService.exe version and asks IFenvoDex for the newest one. It then calls
 * DownloadUpdateInstaller, CheckSumVerifying and InstallNewFile in that order. InstallNewFile
 * builds the command line from configuration via GetInstallerParams, and on any exit code other
 * than success or reboot-required it sends the newest setup log through UploadInstallLog. The
 * dependencies live in static fields, so every instance shares them and the latest constructor
 * call replaces them.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using Core.EventLogger;
using System.IO;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Timers;
using TelmeVo.Agent.Updater.Enums;
using Telmevo.Agent.FenvoDex;
using Core.BaseException.Exceptions;
using Core.Configuration;
using TelmeVo.Agent.Updater.Helpers;
using Core.CheckSumUtils.Helpers;
using System.Text;
using TelmeVo.Agent.UploadFiles.Interfaces;
using System.Linq;

namespace TelmeVo.Agent.Updater
{
    public class CheckUpdate
    {
        /// <summary>
        /// Installer timeout in milliseconds: 30 × 60 × 1000 = 1,800,000, which is 30 minutes.
        /// </summary>
        private const int _processTimeout = 30 * 60 * 1000;
        private static IFenvoDex _fenvoDex;
        private static IEventLogger _eventLogger;
        private static IConfiguration _configuration;
        private static IUploadFile _uploadInstallLogFile;

        public CheckUpdate(IFenvoDex fenvoDex, IEventLogger eventLogger, IConfiguration configuration, IUploadFile uploadInstallLogFile)
        {
            _fenvoDex = fenvoDex;
            _eventLogger = eventLogger;
            _configuration = configuration;
            _uploadInstallLogFile = uploadInstallLogFile;

        }

        public async Task<bool> CheckAndVerifyUpdate()
        {
            // The completion source only carries the outcome and is always set before it is
            // awaited, so the await returns at once: true on completion, false after any
            // exception.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            

            try
            {
                _eventLogger.Log("Searching for updates", EventLogEntryType.Information, 5000);
                // The relative path is resolved against the current directory; a missing file, or
                // a FileVersion that Version cannot parse, throws and ends in the catch with
                // false.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo("TelmevoService.exe");
                var currentVersion = new Version(fileVersionInfo.FileVersion);

                var agentVersion = await _fenvoDex.GetNewestAgentVersion(currentVersion, _configuration.QpUniqueAgentId);

                var newVersion = new Version(agentVersion.Version);
                // Installing needs both backend permission and a strictly greater version: 2.1.0
                // against 2.1.1 installs, equal versions do not, and a newer version with
                // AllowUpdate false also takes the up-to-date branch.
                if (agentVersion.AllowUpdate && currentVersion < newVersion)
                {
                    _eventLogger.Log($"Installing new agent update version {newVersion}", EventLogEntryType.Information, 5001);

                    var installerFilePath = DownloadUpdateInstaller(agentVersion);

                    // If the download left no file, nothing is installed and the method still
                    // reports true.
                    if (File.Exists(installerFilePath))
                    {
                        // A mismatched installer is deleted before the throw, so the catch logs
                        // the failure and returns false with no installer left in the temp folder.
                        if (!await CheckSumVerifying(installerFilePath))
                        {
                            _eventLogger.Log("The checksum is not matching", EventLogEntryType.Error, 5001);
                            File.Delete(installerFilePath);
                            throw new CheckSumException("The checksum is not matching");
                        }

                        await InstallNewFile(installerFilePath, newVersion);
                    }
                }
                else
                {
                    _eventLogger.Log("This agent is up to date", EventLogEntryType.Information, 5000);
                }

                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                _eventLogger.Log($"Update Failed: {ex.Message}", EventLogEntryType.Error, 5001);
                tcs.SetResult(false);
            }

            return await tcs.Task;
        }

        public string DownloadUpdateInstaller(Telmevo.Agent.FenvoDex.Models.AgentVersionInfo agentVersionInfo)
        {
            var version = new Version(agentVersionInfo.Version);
            // Next(99999, 999999) yields 99999 to 999998, so version 2.1.1 gives a name such as
            // QPUpdate_2.1.1_123456.exe.
            var name = $"QPUpdate_{version}_{new Random().Next(99999, 999999)}.exe";
            // AgentId and Password are passed on so the download request carries the agent's
            // credentials.
            return DownloadHelper.DownloadFile(agentVersionInfo.URL, name, _configuration.AgentId.ToString(), _configuration.Password);
        }

        public async Task<bool> CheckSumVerifying(string setupFile)
        {

            // The hash is computed locally and the backend decides whether it matches the
            // published installer; only the response's Success flag is used.
            var checkSum = Sha256SumComputeHelper.GetSHA256Sum(setupFile);
            var response = await _fenvoDex.CheckSumNewestAgent(checkSum, _configuration.QpUniqueAgentId);

            return response.Success;
        }

        /// <summary>
        /// Builds the installer command line: /quiet and /norestart, then KEY="value" properties
        /// from configuration, each padded with spaces so appended pieces never run together;
        /// FROMUPDATER is always 1.
        /// </summary>
        public string GetInstallerParams()
        {
            var guid = _configuration.AgentId;
            var password = _configuration.Password;
            var msgUri = _configuration.MessagingUri;
            var region = _configuration.Region;
            var msa = _configuration.UseCustomMSA;
            var agentRole = _configuration.AgentRole;
            var sb = new StringBuilder();
            sb.Append($" /quiet ");
            sb.Append($" /norestart ");
            sb.Append($" GUID=\"{guid}\" ");
            sb.Append($" PASSWORD=\"{password}\" ");
            sb.Append($" MSGURI=\"{msgUri}\" ");
            sb.Append($" FROMUPDATER=\"1\" ");
            sb.Append($" REGION=\"{region}\" ");
            sb.Append($" MSA=\"{msa}\" ");
            sb.Append($" AGENTROLE=\"{agentRole}\" ");

            return sb.ToString();
        }

        public async Task InstallNewFile(string setupFile, Version newVersion)
        {
            var installProcess = new Process();
            installProcess.StartInfo.FileName = setupFile;
            installProcess.StartInfo.RedirectStandardError = true;
            // UseShellExecute must be false for standard error redirection and CreateNoWindow to
            // take effect.
            installProcess.StartInfo.UseShellExecute = false;
            installProcess.StartInfo.CreateNoWindow = true;
            installProcess.StartInfo.Arguments = GetInstallerParams();

            installProcess.Start();
            // Returns false if the installer is still running after 30 minutes.
            var hasExited = installProcess.WaitForExit(_processTimeout);
            var message = string.Empty;

            // On timeout the process is killed and waited on, but hasExited stays false, so the
            // result falls through to the failure branch.
            if (!hasExited && !installProcess.HasExited)
            {
                _eventLogger.Log("Update timeout expired, killing process", EventLogEntryType.Error, 5002);
                installProcess.Kill();
                installProcess.WaitForExit();
            }

            EventLogEntryType eventLogType;

            // Exit codes 0 and 3010 both count as installed; 3010 is logged as a warning because a
            // restart is still needed.
            if (hasExited && installProcess.ExitCode == (int)MSIResultCodes.SUCCESS)
            {
                message = $"Agent sucessfully updated to version {newVersion}";
                eventLogType = EventLogEntryType.Information;
            }
            else if (hasExited && installProcess.ExitCode == (int)MSIResultCodes.REBOOT_REQUIRED)
            {
                message = $"Agent sucessfully updated to version {newVersion}, A restart is required to complete the install.";
                eventLogType = EventLogEntryType.Warning;
            }
            else
            {
                // A failed log upload is only logged, so the failure message and the cleanup below
                // still run.
                try
                {
                    await UploadInstallLog().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    _eventLogger.Log($"Update failed with code {ex.Message}", EventLogEntryType.Error, 5002);
                }
                message = $"Update failed with code {installProcess.ExitCode}";
                eventLogType = EventLogEntryType.Error;
            }

            _eventLogger.Log(message, eventLogType, 5002);

            // The installer file is deleted whatever the outcome.
            installProcess.Dispose();
            File.Delete(setupFile);
        }

        public async Task UploadInstallLog()
        {
            var logFolderPath = System.IO.Path.GetTempPath();
            var dirInfo = new DirectoryInfo(logFolderPath);
            // Picks the newest *_AgentSetup.log in the temp folder by creation time;
            // FirstOrDefault gives null when there is none, and then nothing is uploaded.
            var fileInformation = dirInfo.GetFiles("*_AgentSetup.log").OrderByDescending(p => p.CreationTime).ToArray()?.FirstOrDefault();

            if (fileInformation != null)
            {
                await _uploadInstallLogFile.UploadFileAsync(_fenvoDex, _configuration.QpUniqueAgentId, fileInformation.FullName);
            }

        }
    }
}
