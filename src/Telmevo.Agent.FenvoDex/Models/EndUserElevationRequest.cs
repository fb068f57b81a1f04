/*
 * The payload for IFenvoDex.EndUserElevationRequest, carrying the agent credentials plus the
 * account, reason, program and certificate to be elevated.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
  public class EndUserElevationRequest : IEndUserElevationRequest
  {
        public string QpUniqueAgentId { get; set; }
        public string AgentId { get; set; }
        public string Password { get; set; }
        public string QpAccountUUID { get; set; }
        /// <summary>
        /// AccountSID and AccountName exist only on this class and are not part of
        /// IEndUserElevationRequest.
        /// </summary>
        public string AccountSID { get; set; }
        public string AccountName { get; set; }
        public string RequestReason { get; set; }
        public string RequestOrigin { get; set; }
        public string AccountPrivileges { get; set; }
        public ProgramDetails ProgramDetails { get; set; }
        public CertificateInfo CertificateInfo { get; set; }
    }
}
