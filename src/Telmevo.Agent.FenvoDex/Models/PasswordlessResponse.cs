/*
 * The result of PasswordlessLoginRequest; its numeric fields are plain ints, which are zero on a
 * new instance.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
  public class PasswordlessResponse
  {
    public string RequestID { get; set; }
    public int NumberChallenge { get; set; }
    public int RemainingSeconds { get; set; }
    public int Status { get; set; }
    public string RejectReason { get; set; }
  }
}
