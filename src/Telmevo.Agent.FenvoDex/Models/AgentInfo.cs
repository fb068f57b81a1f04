/*
 * A mutable agent record that holds only the computer name as a string.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public class AgentInfo : IAgentInfo
    {
        public string ComputerName { get; set; }
    }
}
