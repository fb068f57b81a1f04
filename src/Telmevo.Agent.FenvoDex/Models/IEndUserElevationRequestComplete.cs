/*
 * The contract for completion payloads; it does not include the ExpiredAt and LoggedOff
 * properties.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public interface IEndUserElevationRequestComplete
    {
        string QpUniqueAgentId { get; set; }
        string AgentId { get; set; }
        string Password { get; set; }
        string RequestId { get; set; }
    }
}
