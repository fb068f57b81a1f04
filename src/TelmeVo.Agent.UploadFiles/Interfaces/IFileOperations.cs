namespace TelmeVo.Agent.UploadFiles.Interfaces
{
    public interface IFileOperations
    {
        /// <summary>
        /// With deleteFile true the folder is emptied and recreated.
        /// </summary>
        string GetLogFolder(string sourceFile = null, bool deleteFile=true);
    }
}
