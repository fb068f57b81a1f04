namespace TelmeVo.Agent.Notifications.Enums
{
    /// <summary>
    /// Security-log event ids of changes to user accounts.
    /// </summary>
    public enum AccountEvents
    {
        UserAdded = 4720,
        UserEnabled = 4722,
        PasswordChange = 4723,
        UserDisabled = 4725,
        DeleteUser = 4726,
        UserChanged = 4738,
        /// <summary>
        /// A local account was locked out.
        /// </summary>
        UserChangedLocal = 4740,
        /// <summary>
        /// The ids the same events had in the security log before Windows Vista.
        /// </summary>
        EnableUser = 626,
        DisableUser = 629,
    }
}
