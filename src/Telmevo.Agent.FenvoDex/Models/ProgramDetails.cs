/*
 * A mutable description of the program attached to elevation requests and objects. It implements
 * IProgramDetails and adds FileDriveType and CLSID. FileHash is a plain string, so no hash format
 * is enforced.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public class ProgramDetails : IProgramDetails
    {
        public string FileHash { get; set; }
        public string FileName { get; set; }
        public string FileVersion { get; set; }
        public string FileDriveType { get; set; }
        public string ProgramName { get; set; }
        public string ProgramPublisher { get; set; }
        public string ProgramPath { get; set; }
        public string ProductVersion { get; set; }
        public string CLSID { get; set; }
    }
}
