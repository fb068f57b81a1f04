/*
 * The result of GetNewestAgentVersion; Version is a string here, not a System.Version.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public class AgentVersionInfo
    {

      public string Version { get; set; }

      public string URL { get; set; }

      public bool AllowUpdate { get; set; }

    }
}
