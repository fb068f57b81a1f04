/*
 * The contract for the string-valued certificate detail fields that CertificateDetails implements.
 * ICertificateInfo exposes Details as the concrete class, not as this interface.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public interface ICertificateDetails
    {
        string SerialNumber { get; set; }
        string PublicKey { get; set; }
        string Algorithm { get; set; }
        string Thumbprint { get; set; }
        string Policies { get; set; }
        string KeyUsage { get; set; }
        string CrlDistributionPoints { get; set; }
        string Constraints { get; set; }
        string AuthorityInfoAccess { get; set; }
    }
}
