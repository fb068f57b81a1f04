/*
 * A mutable certificate summary that is nested in elevation requests and elevation objects.
 */
using System;

namespace Telmevo.Agent.FenvoDex.Models
{
    public class CertificateInfo : ICertificateInfo
    {
        public string Issuer { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// ValidFrom and ValidTo are non-nullable, so a value that was never set reads as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public string CertificationPath { get; set; }
        public CertificateDetails Details { get; set; }
    }
}
