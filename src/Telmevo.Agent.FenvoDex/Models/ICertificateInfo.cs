/*
 * The contract for certificate summary fields; Details is typed as the concrete
 * CertificateDetails, so implementers must use that class.
 */
using System;

namespace Telmevo.Agent.FenvoDex.Models
{
    public interface ICertificateInfo
    {
        string Issuer { get; set; }
        string Subject { get; set; }
        DateTime ValidFrom { get; set; }
        DateTime ValidTo { get; set; }
        string CertificationPath { get; set; }
        CertificateDetails Details { get; set; }
    }
}
