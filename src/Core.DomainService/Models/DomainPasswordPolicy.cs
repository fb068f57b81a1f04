/*
 * Carries the four settings UpdateDomainPolicies writes; PasswordProperties must be text that
 * Enum.Parse accepts for PasswordPolicy.
 */
namespace Core.DomainService.Models
{
    public class DomainPasswordPolicy
    {
        public DomainPasswordPolicy()
        {

        }

        public int MinPasswordLength { get; set; }

        public int LockoutThreshold { get; set; }

        public string PasswordProperties { get; set; }

        public int PasswordHistoryLength { get; set; }
    }
}
