/*
 * A mutable record of one elevation request. It combines account, agent, program and certificate
 * information with technician approval data and lifecycle timestamps.
 */
using System;

namespace Telmevo.Agent.FenvoDex.Models
{
    public class EndUserElevationObject : IEndUserElevationObject
    {
        public string RequestId { get; set; }
        public string AccountId { get; set; }
        public AccountInfo AccountInfo { get; set; }
        public string qpAccountUUID { get; set; }
        public AgentInfo AgentInfo { get; set; }
        public string RequestReason { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// RequestStatus is a free-form string rather than an EndUserElevationStatus or
        /// RequestStatus value, so nothing here checks its contents.
        /// </summary>
        public string RequestStatus { get; set; }
        public string RequestOrigin { get; set; }
        public ProgramDetails ProgramDetails { get; set; }
        public CertificateInfo CertificateInfo { get; set; }
        public string TechnicianId { get; set; }
        public TechnicianInfo TechnicianInfo { get; set; }
        /// <summary>
        /// These timestamps are non-nullable DateTime values, so a stage that was never reached
        /// reads as DateTime.MinValue; ElevationDuration is a string.
        /// </summary>
        public DateTime ApprovedAt { get; set; }
        public string ElevationDuration { get; set; }
        public DateTime ActivatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime ExpiredAt { get; set; }
    }
}
