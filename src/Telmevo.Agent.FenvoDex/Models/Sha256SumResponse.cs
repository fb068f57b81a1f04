/*
 * The result of CheckSumNewestAgent; Success is false on a new instance.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
  public class Sha256SumResponse
  {
    public bool Success { get; set; }
  }
}
