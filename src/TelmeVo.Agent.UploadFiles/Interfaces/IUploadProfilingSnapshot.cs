namespace TelmeVo.Agent.UploadFiles.Interfaces
{
    /// <summary>
    /// Collects profiler snapshots in a folder, zips the folder and uploads the archive.
    /// </summary>
    public interface IUploadProfilingSnapshot : IUploadFile, IFileOperations
    {
        /// <summary>
        /// Zips the snapshot folder. The archive is named from the current time, so no file name
        /// is needed.
        /// </summary>
        string CreateZipFile(string fileName = null, string sourceFile = null);
    }
}
