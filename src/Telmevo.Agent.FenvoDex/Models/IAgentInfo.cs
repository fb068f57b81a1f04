/*
 * The contract for a read-write computer name, implemented by AgentInfo.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public interface IAgentInfo
    {
        string ComputerName { get; set; }
    }
}
