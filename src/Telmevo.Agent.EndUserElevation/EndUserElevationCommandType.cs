/// <summary>
/// What a notification from the tray server tells the tray client; sent as an int.
/// </summary>
public enum EndUserElevationCommandType
{
    ApproveRequest,
    DenyRequest,
    ActivateRequest,
    CompleteRequest
}
