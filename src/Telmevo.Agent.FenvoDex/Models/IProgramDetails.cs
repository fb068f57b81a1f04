/*
 * The contract for program identity strings. FileDriveType and CLSID exist only on ProgramDetails,
 * so callers need the class to reach them.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public interface IProgramDetails
    {
        string FileHash { get; set; }
        string FileName { get; set; }
        string FileVersion { get; set; }
        string ProgramName { get; set; }
        string ProgramPublisher { get; set; }
        string ProgramPath { get; set; }
        string ProductVersion { get; set; }
    }
}
