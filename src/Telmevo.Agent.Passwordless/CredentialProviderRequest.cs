/*
 * Holds a command name, request identifier and email as plain settable strings, with no
 * validation.
 */
namespace Telmevo.Agent.Passwordless
{
    public class CredentialProviderRequest
    {
        public string Command { get; set; }

        public string RequestID { get; set; }

        public string Email { get; set; }
    }
}
