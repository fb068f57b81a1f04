/*
 * Contract for exporting an event log to a file and returning its path.
 */
namespace TelmeVo.Agent.UploadFiles.Interfaces
{
    public interface IUploadAgentEvent
    {
         string ExtractLog(string fileName);
    }
}
