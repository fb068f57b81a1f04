/*
 * Uploads a single installer log file as a zip. UploadFileAsync builds a name from the local time.
 * CreateZipFile empties the TelmevoAgentInstallerLog temp folder, copies the source file into it
 * and zips that folder into the temp directory. The zip is deleted once the upload returns.
 */
using System.IO;
using System.Threading.Tasks;
using Core.ZipHelper.Helpers;
using Telmevo.Agent.FenvoDex;
using TelmeVo.Agent.UploadFiles.Interfaces;

namespace TelmeVo.Agent.UploadFiles
{
    public class UploadInstallLogFile:IUploadFile, IFileOperations, ICreateZipFile
    {
        public async Task<bool> UploadFileAsync(IFenvoDex fenvoDex, string qpUniqueAgentId, string sourceFile = null)
        {
            var zipFileName =   System.DateTime.Now.ToString("yyyyMMdd_HH_mm_ss");
            var compressedFile = CreateZipFile(zipFileName, sourceFile);
            
            // The zip is removed after any response, true or false, and the result is passed back
            // unchanged.
            var uploadResponse = await fenvoDex.UploadAgentLogsAsync(compressedFile, "application/zip", qpUniqueAgentId);
            
            if(File.Exists(compressedFile))
                File.Delete(compressedFile);
            
            return uploadResponse;
        }
        
        public string CreateZipFile(string fileName, string sourceFile = null)
        {
             var tempPath = Path.GetTempPath();
             // For example, a stamp S gives S-TelmevoAgentInstallerLog.zip under the temp path,
             // and an existing file with that name is replaced.
             var zipFile = $"{fileName}-TelmevoAgentInstallerLog.zip";
             var zipFilePath = Path.Combine(tempPath, zipFile);
             if(File.Exists(zipFilePath))
                   File.Delete(zipFilePath);
             // Uses the default deleteFolder, so the folder is emptied before the single source file
             // is copied in.
             ZipHelper.CreateZipFile(GetLogFolder(sourceFile), zipFilePath);
             return zipFilePath;
        }

        public string GetLogFolder(string sourceFile = null, bool deleteFolder=true)
        {
            var logFolder = Path.Combine(Path.GetTempPath(), "TelmevoAgentInstallerLog");
            if (deleteFolder)
                if (Directory.Exists(logFolder))
                    Directory.Delete(logFolder, true);
            
            Directory.CreateDirectory(logFolder);
            
            // With a null or empty sourceFile, the folder is returned empty.
            if (!string.IsNullOrEmpty(sourceFile))
                CopyLogFile(sourceFile, logFolder);

            return logFolder;
        }
        
        private void CopyLogFile(string sourceFilePath, string targetPath)
        {
            // Only the file name is kept, so the copy lands directly in the folder and overwrites
            // a file with the same name.
            var sourceFileName = Path.GetFileName(sourceFilePath);
            var destPath = Path.Combine(targetPath, sourceFileName);
            File.Copy(sourceFilePath, destPath, true);
        }
      
    }
}
