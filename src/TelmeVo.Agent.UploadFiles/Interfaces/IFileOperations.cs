namespace TelmeVo.Agent.UploadFiles.Interfaces
{
    public interface IFileOperations
    {
        /// <summary>
        /// With deleteFolder true the folder is emptied and recreated.
        /// </summary>
        string GetLogFolder(string sourceFile = null, bool deleteFolder=true);
    }
}
