/*
 * Mirrors EndUserElevationObject property for property. The nested members use concrete classes
 * such as AccountInfo and ProgramDetails rather than their interfaces, so an implementer cannot
 * substitute other IAccountInfo or IProgramDetails types. The property is spelled qpAccountUUID
 * here, while IEndUserElevationRequest spells it QpAccountUUID.
 */
using System;

namespace Telmevo.Agent.FenvoDex.Models
{
    public interface IEndUserElevationObject
    {
        string RequestId { get; set; }
        string AccountId { get; set; }
        AccountInfo AccountInfo { get; set; }
        string qpAccountUUID { get; set; }
        AgentInfo AgentInfo { get; set; }
        string RequestReason { get; set; }
        DateTime CreatedAt { get; set; }
        string RequestStatus { get; set; }
        string RequestOrigin { get; set; }
        ProgramDetails ProgramDetails { get; set; }
        CertificateInfo CertificateInfo { get; set; }
        string TechnicianId { get; set; }
        TechnicianInfo TechnicianInfo { get; set; }
        DateTime ApprovedAt { get; set; }
        string ElevationDuration { get; set; }
        DateTime ActivatedAt { get; set; }
        DateTime ExpiresAt { get; set; }
        DateTime ExpiredAt { get; set; }
    }
}
