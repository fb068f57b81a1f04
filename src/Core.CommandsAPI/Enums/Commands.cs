namespace Core.CommandsAPI.Enums
{
    using System;
    using Core.SocketClient.Attributes;

    #region PUBLIC ENUMS

    #region Commands
    /// <summary>
    /// Enum to identify and store the commands that can be executed by the received commands.
    /// </summary>
    [Serializable]
    [EnumNameProvider(AllCaps = true)]
    public enum Commands
    {
        /// <summary>
        /// Zero is the fallback from GetParsedCommand for unrecognised command text, so it must
        /// stay the default member.
        /// </summary>
        None = 0,
        /// <summary>
        /// The numeric values may be exchanged with the remote server, so existing members keep
        /// their numbers and new commands are appended with the next free value.
        /// </summary>
        ErrorMessage = 1,
        Ack = 2,
        ChangePwd = 3,
        UnlockUser = 4,
        EnableUsers = 5,
        UsersExpire = 6,
        UpdatedUser = 7,
        UpdatedUserMultiple = 8,
        GetUsers = 9,
        GetPwdPolicies = 10,
        GetOrgUnits = 11,
        GetSecurityGroups = 12,
        /// <summary>
        /// Names are handled in all caps through EnumNameProvider, and parsing ignores case, so two
        /// members must never differ only by letter case.
        /// </summary>
        Login = 13,
        GetUser = 14,
        GetSyncedUsers = 15,
        GetUnsyncedUsers = 16,
        GetFilteredUsers = 17,
        GetFilteredUsersByOu = 18,
        ChangeMultiPwdByAdmin = 19,
        UpdateAgent = 20,
        RestartService = 21,
        UpdateServiceAccounts = 22,
        UpdatePasswordPolicies = 23,
        PasswordPoliciesUpdated = 24,
        DelegateADConnectSync = 25,
        LaunchADConnectSync = 26,
        GetLocalAccounts = 27,
        GetLocalAccount = 28,
        UnlockLocalAccount = 29,
        EnableLocalAccounts = 30,
        ResetLocalPasswordsByAdmin = 31,
        LogonRegistered = 32,
        PrivilegedGroupChanged = 33,
        UpdateServiceAccountEvent = 34,
        ServiceAccountRestartEvent = 35,
        GetLocalPwdPolicies = 36,
        PasswordChangedOffline = 37,
        GetUsersByDaysToExpire = 38,
        /// <summary>
        /// Local-account variants are separate commands rather than a flag on the domain command,
        /// so each needs its own handler mapping.
        /// </summary>
        GetUsersByDaysToExpireLocalAccounts = 39,
        StartAppProfiling = 40,
        StopAppProfiling = 41,
        GetAgentLogs = 42,
        CreateJITAccount = 43,
        ValidateUserCredentials = 44,
        UpdateCurrentSession = 45,
        DeleteJITAccount = 46,
        CreateJITLocalAccount = 47,
        DeleteJITLocalAccount = 48,
        EnableJITLocalAccount = 49,
        DisableJITLocalAccount = 50,
        SetExpirationLocalAccount = 51,
        SetLocalAccountGroup = 52,
        ReplicateAccountFromServer = 53,
        SetPasswordlessConfig = 54,
        SetEndUserElevationConfig = 55,
        ApprovePasswordlessRequest = 56,
        DenyPasswordlessRequest = 57,
        ApproveEndUserElevationRequest = 58,
        DenyEndUserElevationRequest = 59,
        ActivateEndUserElevationRequest = 60,
        /// <summary>
        /// The SIDs variants below take their groups in a different form from these multi-group
        /// commands, so they stay separate members.
        /// </summary>
        CreateMultiGroupJITLocalAccount = 61,
        CreateMultiGroupJITADAccount = 62,
        EnableJITLocalAccountWithMultiGroup = 63,
        DisableJITLocalAccountMultiGroup = 64,
        EnableJITADAccountMultiGroup = 65,
        LockComputerAd = 66,
        CreateMultiGroupJITADAccountSIDs = 67,
        CreateMultiGroupJITLocalAccountSIDs = 68,
        EnableJITADAccountMultiGroupSIDs = 69,
        EnableJITLocalAccountWithMultiGroupSIDs = 70,
        DisableJITLocalAccountWithMultiGroupSIDs = 71,
        NaturalUnlock = 72,
    }
    #endregion

    #endregion
}
