/*
 * Contract for building a zip and returning the path it wrote.
 */
namespace TelmeVo.Agent.UploadFiles.Interfaces
{
    public interface ICreateZipFile
    {
       string CreateZipFile(string fileName, string sourceFile=null);
    }
}
