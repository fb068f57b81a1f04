using Core.Configuration;
using Core.ConsumerAPI;


namespace Telmevo.Agent.FenvoDex.Models
{
  /// <summary>
  /// Dependencies handed to IFenvoDex.Init before other calls.
  /// </summary>
  public class FenvoDexParams
  {
    public IConsumerAPI ConsumerAPI { get; set; }
    public IConfiguration Configuration { get; set; }
  }
}
