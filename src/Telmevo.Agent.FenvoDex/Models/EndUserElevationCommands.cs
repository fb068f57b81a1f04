/*
 * The enum members have no explicit values, so UpdateRequest is 0 and UpdateConfig is 1.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
  public enum EndUserElevationCommands
  {
    UpdateRequest, UpdateConfig
  }
}
