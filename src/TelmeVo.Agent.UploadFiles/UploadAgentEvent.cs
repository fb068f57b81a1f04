/*
 * Collects the Telmevo Events Windows event log into a zip in the temp folder and uploads it. Each
 * upload builds a name from the local time and exports the log as an .evtx into the shared
 * TelmevoAgentLog temp folder. It then zips that folder, sends the zip and deletes it. ExtractLog
 * must run before CreateZipFile, because the export empties and recreates the folder while the zip
 * step keeps what is in it.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Core.ZipHelper.Helpers;
using Telmevo.Agent.FenvoDex;
using TelmeVo.Agent.UploadFiles.Interfaces;

namespace TelmeVo.Agent.UploadFiles
{
    public class UploadAgentEvent : IUploadFile, IUploadAgentEvent, IFileOperations, ICreateZipFile
    {
        /// <summary>
        /// An earlier zip with the same name is deleted first, so two uploads in the same second
        /// write to one path and the later one replaces it.
        /// </summary>
        public string CreateZipFile(string fileName, string sourceFile = null)
        {
            var tempPath = Path.GetTempPath();
            var zipFile = $"{fileName}-TelmevoAgentLog.zip";
            var zipFilePath = Path.Combine(tempPath, zipFile);
            if (File.Exists(zipFilePath))
                File.Delete(zipFilePath);
            // Passing deleteFolder false keeps the .evtx written by ExtractLog in the folder, and
            // this class's GetLogFolder ignores sourceFile.
            ZipHelper.CreateZipFile(GetLogFolder(sourceFile, false), zipFilePath);
            return zipFilePath;
        }

        public string ExtractLog(string fileName)
        {
            using var session = new EventLogSession();
            var logFileFolder = GetLogFolder();
            var logFileName = $"{fileName}.evtx";
            var logFileLocation = Path.Combine(logFileFolder, logFileName);
            // Exports every event ("*") of the log with its messages in the current culture, and
            // true tolerates query errors.
            session.ExportLogAndMessages("Telmevo Events", PathType.LogName, "*", logFileLocation, true,
                CultureInfo.CurrentCulture);
            return logFileLocation;
        }

        public string GetLogFolder(string sourceFile = null, bool deleteFolder = true)
        {
            var logFolder = Path.Combine(Path.GetTempPath(), "TelmevoAgentLog");
            if (deleteFolder)
                if (Directory.Exists(logFolder))
                    Directory.Delete(logFolder, true);
            Directory.CreateDirectory(logFolder);
            return logFolder;
        }

        public async Task<bool> UploadFileAsync(IFenvoDex fenvoDex, string qpUniqueAgentId,
            string sourceFile = null)
        {
            var zipFileName = System.DateTime.Now.ToString("yyyyMMdd_HH_mm_ss");
            ExtractLog(zipFileName);
            var compressedFile = CreateZipFile(zipFileName, sourceFile);

            try
            {
                return await fenvoDex.UploadAgentLogsAsync(compressedFile, "application/zip", qpUniqueAgentId);
            }
            finally
            {
                // Runs also when the upload throws, so no zip is left in the temp folder.
                if (File.Exists(compressedFile))
                    File.Delete(compressedFile);
            }
        }

        /// <summary>
        /// Does the same steps as UploadFileAsync, but takes no source file argument.
        /// </summary>
        public async Task<bool> UploadEventFileAsync(IFenvoDex fenvoDex, string qpUniqueAgentId)
        {
            var zipFileName = System.DateTime.Now.ToString("yyyyMMdd_HH_mm_ss");
            ExtractLog(zipFileName);
            var compressedFile = CreateZipFile(zipFileName);

            try
            {
                return await fenvoDex.UploadAgentLogsAsync(compressedFile, "application/zip", qpUniqueAgentId);
            }
            finally
            {
                if (File.Exists(compressedFile))
                    File.Delete(compressedFile);
            }
        }
    }
}
