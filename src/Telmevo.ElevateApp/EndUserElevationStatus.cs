namespace Telmevo.ElevateApp
{
    /// <summary>
    /// The request states the tray shows; the values are the agent's EndUserElevationStatus
    /// ordinals (PENDING, AWAITING_ACTIVATION, ACTIVATED, EXPIRED, DENIED, REQUEST_ALREADY_ACTIVE,
    /// ACCOUNT_NOT_FOUND, IS_ERROR).
    /// </summary>
    public enum EndUserElevationStatus
    {
        Noop = 0,
        Approved = 1,
        Started = 2,
        Expired = 4,
        Rejected = 5,
        RequestPending = 8,
        NotEnabled = 9,
        RequestFailed = 10,
    }
}
