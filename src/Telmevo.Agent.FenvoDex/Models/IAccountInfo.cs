/*
 * The contract for read-write account fields, implemented by AccountInfo.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public interface IAccountInfo
    {
        string AccountUserName { get; set; }
        string AccountDisplayName { get; set; }
        string AccountEmail { get; set; }
        string AccountPrivileges { get; set; }
    }
}
