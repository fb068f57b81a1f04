namespace Telmevo.ElevateApp
{
    /// <summary>
    /// The commands the agent's tray server sends; the values are those of the agent's
    /// EndUserElevationCommands (UpdateRequest, UpdateConfig).
    /// </summary>
    public enum EndUserElevationCommands
    {
        ReceiveDialogResponse = 0,
        SetConfigRequest = 1,
    }
}
