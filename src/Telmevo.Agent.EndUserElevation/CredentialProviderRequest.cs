/*
 * Holds one elevation request as plain settable string properties; nothing checks them, so any
 * property, including the account and DLL fields, may be null.
 */
namespace Telmevo.Agent.EndUserElevation
{
    public class CredentialProviderRequest
    {
        public string Command { get; set; }
        public string Reason { get; set; }
        public string Origin { get; set; }
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public string AccountGroups { get; set; }
        public string FilePath { get; set; }
        public string DLLDescription { get; set; }
        public string DLLCLSID { get; set; }
    }
}
