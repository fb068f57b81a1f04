/*
 * A mutable settings record returned by both DownloadConfiguration overloads.
 */
namespace Telmevo.Agent.FenvoDex.Models
{

  public class AgentConfiguration
  {
    public string AgentId { get; set; }

    public string Password { get; set; }

    public string MessagingUri { get; set; }

    /// <summary>
    /// The three reconnection values are nullable, so null means the value was never set;
    /// IsFirstInstall defaults to false.
    /// </summary>
    public int? MinReconnectionInterval { get; set; }

    public int? MaxReconnectionInterval { get; set; }

    public int? MaxReconnectionAttempts { get; set; }

    public bool IsFirstInstall { get; set; }

    public string CustomGPO { get; set; }

    public string[] AllowedRoles { get; set; }
  }
}
