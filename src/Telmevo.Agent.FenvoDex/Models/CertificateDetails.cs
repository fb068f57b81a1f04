/*
 * A mutable record of certificate details implementing ICertificateDetails. Every field, including
 * the public key, thumbprint and serial number, is a plain string, so nothing here parses or
 * validates it.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public class CertificateDetails : ICertificateDetails
    {
        public string SerialNumber { get; set; }
        public string PublicKey { get; set; }
        public string Algorithm { get; set; }
        public string Thumbprint { get; set; }
        public string Policies { get; set; }
        public string KeyUsage { get; set; }
        public string CrlDistributionPoints { get; set; }
        public string Constraints { get; set; }
        public string AuthorityInfoAccess { get; set; }
    }
}
