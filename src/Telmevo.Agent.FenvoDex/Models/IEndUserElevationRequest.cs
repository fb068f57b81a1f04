/*
 * The contract for elevation request payloads. It omits AccountSID and AccountName, so code that
 * holds only this interface cannot read or set them.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public interface IEndUserElevationRequest
    {
        string QpUniqueAgentId { get; set; }
        string AgentId { get; set; }
        string Password { get; set; }
        string QpAccountUUID { get; set; }
        string RequestReason { get; set; }
        string RequestOrigin { get; set; }
        string AccountPrivileges { get; set; }
        ProgramDetails ProgramDetails { get; set; }
        CertificateInfo CertificateInfo { get; set; }
    }
}
