/*
 * The server reply to both elevation calls; Status and Command are plain integers rather than enum
 * types.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
  public class EndUserElevationResponse
  {
    public string Message { get; set; }
    public string RequestId { get; set; }
    public int Status { get; set; }
    public string RejectReason { get; set; }
    public int Command { get; set; }
    public string UserSid { get; set; }
  }
}
