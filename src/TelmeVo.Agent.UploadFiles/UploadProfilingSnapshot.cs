/*
 * Uploads a profiling snapshot file and also offers helpers that zip the TelmevoProfileSnapshot
 * temp folder. UploadFileAsync does not use those helpers: it sends the given sourceFile as it is
 * and then deletes it.
 */
using System.IO;
using System.Threading.Tasks;
using Core.ZipHelper.Helpers;
using Telmevo.Agent.FenvoDex;
using TelmeVo.Agent.UploadFiles.Interfaces;

namespace TelmeVo.Agent.UploadFiles
{ 
    
    public class UploadProfilingSnapshot :IUploadProfilingSnapshot, IUploadFile, ICreateZipFile, IFileOperations
    {
        public string CreateZipFile(string fileName, string sourceFile = null)
        {
            var tempPath = Path.GetTempPath();
            // fileName is ignored and the name comes from the local time, so calls in the same
            // second target one path and the older zip is deleted.
            var zipFile =  $"{System.DateTime.Now.ToString("yyyyMMdd_HH_mm_ss")}-TelmevoProfileSnapshot.zip";
            var zipFilePath = Path.Combine(tempPath, zipFile);
            if(File.Exists(zipFilePath))
                File.Delete(zipFilePath);
            // deleteFolder false keeps whatever the folder already holds, and sourceFile is
            // ignored there.
            ZipHelper.CreateZipFile(GetLogFolder(sourceFile, false), zipFilePath);
            return zipFilePath;
        }
        
        public string GetLogFolder(string sourceFile = null, bool deleteFolder = true)
        {
            var profileSnapshotFolder = Path.Combine(Path.GetTempPath(), "TelmevoProfileSnapshot");
            if (deleteFolder)
                if (Directory.Exists(profileSnapshotFolder))
                    Directory.Delete(profileSnapshotFolder, true);
            
            Directory.CreateDirectory(profileSnapshotFolder);
            return profileSnapshotFolder;
        }
        
        public async Task<bool> UploadFileAsync(IFenvoDex fenvoDex, string qpUniqueAgentId, string sourceFile = null)
        {
            // The caller's file is sent as application/zip and deleted after the call returns,
            // whether the result is true or false.
            var uploadResponse = await fenvoDex.UploadSnapshotFileAsync(sourceFile, "application/zip", qpUniqueAgentId);
            
            if(File.Exists(sourceFile))
                File.Delete(sourceFile);
            
            return uploadResponse;
        }
    }
}
