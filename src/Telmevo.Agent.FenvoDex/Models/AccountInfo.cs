/*
 * A mutable account record implementing IAccountInfo; every property is a string that defaults to
 * null.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public class AccountInfo : IAccountInfo
    {
        public string AccountUserName { get; set; }
        public string AccountDisplayName { get; set; }
        public string AccountEmail { get; set; }
        public string AccountPrivileges { get; set; }
    }
}
