/*
 * The members have no explicit values: REQUESTED is 0, APPROVED 1, DENIED 2 and REJECTED 3.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public enum RequestStatus
    {
        REQUESTED, APPROVED, DENIED, REJECTED
    }
}
