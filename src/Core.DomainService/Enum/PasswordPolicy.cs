using System;

namespace Core.DomainService.Enum
{
    /// <summary>
    /// Bit values of the pwdProperties domain attribute; the values are flags and can be combined.
    /// </summary>
    public enum PasswordPolicy
    {
        DOMAIN_PASSWORD_COMPLEX = 1,
        DOMAIN_PASSWORD_NO_ANON_CHANGE = 2,
        DOMAIN_PASSWORD_NO_CLEAR_CHANGE = 4,
        DOMAIN_LOCKOUT_ADMINS = 8,
        DOMAIN_PASSWORD_STORE_CLEARTEXT = 16,
        DOMAIN_REFUSE_PASSWORD_CHANGE = 32,
        /// <summary>
        /// The local policy's two states, whose names are what the server receives. They share no
        /// value with the flags above, so each value has one name.
        /// </summary>
        PasswordPolicyNone = 0,
        PasswordPolicyComplexity = 256,
    }
}
