/*
 * The payload for EndUserElevationRequestComplete, which identifies a finished request by
 * RequestId together with the agent credentials.
 */
using System;

namespace Telmevo.Agent.FenvoDex.Models
{
  public class EndUserElevationRequestComplete : IEndUserElevationRequestComplete
  {
    public string QpUniqueAgentId { get; set; }
    public string AgentId { get; set; }
    public string Password { get; set; }
    public string RequestId { get; set; }
        /// <summary>
        /// ExpiredAt and LoggedOff are not part of the interface.
        /// </summary>
        public DateTime ExpiredAt { get; set; }
        public bool LoggedOff { get; set; }
    }
}
