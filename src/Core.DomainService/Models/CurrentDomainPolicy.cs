/*
 * Holds one reading of the domain's password and lockout policy as GetCurrentDomainPolicy builds
 * it, with intervals as positive TimeSpans, TimeSpan.MaxValue for a zero interval (zero for the
 * minimum age), and password properties as an enum name.
 */
using System;
using Core.DomainService.Interfaces;

namespace Core.DomainService.Models
{
    public class CurrentDomainPolicy : ICurrentDomain
    {
        public TimeSpan LockoutDuration { get; set; }
        public TimeSpan MaxPasswordAge { get; set; }
        public TimeSpan MinPasswordAge { get; set; }
        public TimeSpan LockoutObservationWindow { get; set; }
        public int MinPasswordLength { get; set; }
        public int PasswordHistoryLength { get; set; }
        public int LockoutThreshold { get; set; }
        public string PasswordProperties { get; set; }
        public string Name { get; set; }
        public string DistinguishedName { get; set; }
    }
}
