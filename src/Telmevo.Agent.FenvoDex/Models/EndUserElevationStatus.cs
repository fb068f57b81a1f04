/*
 * The members have no explicit values, so they count up from zero: PENDING is 0 and INVALID is 12.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public enum EndUserElevationStatus
    {
        PENDING, AWAITING_ACTIVATION, ACTIVATED, COMPLETED, EXPIRED, DENIED, REVOKE_FAILED, REJECTED, REQUEST_ALREADY_ACTIVE, ACCOUNT_NOT_FOUND, IS_ERROR, UNREQUESTED, INVALID
    }
}
