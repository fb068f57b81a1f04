/*
 * Gives each agent event (success, failure or notice) a fixed numeric id, which can be cast to int
 * and passed as the id of IEventLogger.Log, which writes it through EventLog.WriteEntry. The
 * numbers fall into bands: mostly 15xx for account, password, privileged group, passwordless and
 * elevation events, 40xx for cached credentials and just in time accounts, 60xx for web socket
 * errors, and 10030 for WMI.
 */
namespace Core.EventLogger.Enums
{
    /// <summary>
    /// Every member has an explicit value, so reordering or inserting members leaves existing ids
    /// unchanged. C# accepts a repeated value, which would make two names write the same id, and
    /// each value here is unique. EventLog.WriteEntry accepts ids only from 0 to 65535, a range the
    /// largest value here, 10030, fits.
    /// </summary>
    public enum LoggerCodes
    {
        /// <summary>
        /// Values 1501 to 1521 run without gaps. The first six pair a success code with the failure
        /// code one above it, as 1501 and 1502.
        /// </summary>
        PASSWORD_RESET_SUCCESS = 1501,
        PASSWORD_RESET_FAILED = 1502,
        ACCOUNT_ENABLE_SUCCESS = 1503,
        ACCOUNT_ENABLE_FAILED = 1504,
        ACCOUNT_UNLOCK_SUCCESS = 1505,
        ACCOUNT_UNLOCK_FAILED = 1506,
        ACCOUNT_DELETED_NOTIFICATION = 1507,
        ACCOUNT_LOCKED_NOTIFICATION = 1508,
        PASSWORD_EXPIRATION_NOTIFICATION = 1509,
        POLICIES_UPDATED_NOTIFICATION = 1510,
        PASSWORD_POLICIES_ENFORCED = 1511,
        PASSWORD_POLICIES_ENFORCE_FAILED = 1512,
        PRIVILEGED_GROUP_CHANGED = 1513,
        PASSWORD_CHANGE_DETECTED = 1514,
        WINDOWS_LOGIN_NOTIFICATION = 1515,
        PASSWORD_POLICIES_FAILED = 1516,
        RESTART_SERVICE = 1517,
        SAVE_USERS_ERROR = 1518,
        ACCOUNT_CREATE_FAILED = 1519,
        /// <summary>
        /// This is a separate member from ACCOUNT_JIT_DELETE_FAILED at 1538, so choosing one name
        /// over the other changes the logged event number.
        /// </summary>
        ACOUNT_JIT_DELETE_FAILED = 1520,

        /// <summary>
        /// This value sits outside every numbered band, and its position in the declaration has no
        /// effect on it, so 9999 stays fixed wherever this line moves.
        /// </summary>
        UPDATE_AGENTS = 9999,
        /// <summary>
        /// Continues the 15xx sequence right after 1520, even though it is declared after
        /// UPDATE_AGENTS.
        /// </summary>
        GET_USERS_FAILED = 1521,

        // ---------------------------------------------------------------------
        // Web Error = 60xx
        // ---------------------------------------------------------------------
        WebSocketOpening = 6000,
        WebSocketSending = 6001,
        WebSocketReading = 6002,
        WebSocketDisconnecting = 6003,

        /// <summary>
        /// Leaves 6004 to 6009 unassigned between the web socket step codes and this general error.
        /// </summary>
        WebSocketError = 6010,

        // ---------------------------------------------------------------------
        // WMI Error = 100xx
        // ---------------------------------------------------------------------
        WMIError = 10030,

        // ---------------------------------------------------------------------
        // Cached Credential = 400x
        // ---------------------------------------------------------------------
        CACHED_CREDENTIAL_FAILED = 4001,
        CACHED_CREDENTIAL_SUCCESS = 4002,

        // ---------------------------------------------------------------------
        // Just In Time
        // ---------------------------------------------------------------------
        JUST_IN_TIME_CREATED = 4003,
        /// <summary>
        /// Just in time creation and deletion continue the cached credential numbering, taking 4003
        /// and 4004 inside the same 400x band.
        /// </summary>
        JUST_IN_TIME_DELETED = 4004,

        // ---------------------------------------------------------------------
        // PRIVILEGED GROUP
        // 1500 = 1522 - 1525
        // ---------------------------------------------------------------------
        PRIVILEGED_GROUP_CHANGE_SUCCESS = 1522,
        PRIVILEGED_GROUP_CHANGE_FAILED = 1523,
        JIT_ACCOUNT_IS_ALREADY_MEMBER_OF_THE_GROUP = 1524,
        JIT_ACCOUNT_IS_NOT_MEMBER_OF_THE_GROUP = 1525,

        // ---------------------------------------------------------------------
        // OPS ALERTS
        // 1500 = 1526 - 1526
        // ---------------------------------------------------------------------
        DATABASE_ERROR = 1526,

        // ---------------------------------------------------------------------
        // PASSWORDLESS START
        // 1500 = 1527 - 1537
        // ---------------------------------------------------------------------
        // Configuration
        PASSWORDLESS_CONFIG_ENABLED = 1527,
        PASSWORDLESS_CONFIG_DISABLED = 1528,
        PASSWORDLESS_CONFIG_FAILED = 1529,

        // General Error
        PASSWORDLESS_STARTPIPE_FAILED = 1530,
        PASSWORDLESS_PROCESSREQUEST_FAILED = 1531,
        PASSWORDLESS_SENDTOCREDENTIALPROVIDER_FAILED = 1532,

        // General messaging
        PASSWORDLESS_LOGIN_REQUESTED = 1533,
        PASSWORDLESS_LOGIN_REJECTED = 1534,
        PASSWORDLESS_LOGIN_APPROVED = 1535,
        PASSWORDLESS_LOGIN_DENIED = 1536,
        PASSWORDLESS_LOGIN_ERROR = 1537,

        /// <summary>
        /// Values 1538 to 1542 follow the passwordless block but lie past its stated upper bound of
        /// 1537, and 1543 to 1549 stay unassigned before the elevation block.
        /// </summary>
        ACCOUNT_JIT_DELETE_FAILED = 1538,

        DISABLE_USERS_PASSWORD_RESET_FAILED = 1539,

        LOCK_COMPUTER = 1540,
        LOCK_COMPUTER_FAILED = 1541,

        ACCOUNT_UNLOCKED_NOTIFICATION = 1542,

        // ---------------------------------------------------------------------
        // ENDUSERELEVATION
        // 1500 = 1550 - 1575
        // ---------------------------------------------------------------------
        // General Error
        END_USER_ELEVATION_REQUEST_FAILED = 1550,
        ENDUSERELEVATION_STARTPIPE_FAILED = 1551,
        GET_PROGRAM_DETAILS_FAILED = 1552,
        GET_CERTIFICATE_INFO_FAILED = 1553,
        GET_CERTIFICATE_DETAILS_FAILED = 1554,
        GET_ACCOUNT_PRIVILEGED_GROUPS_FAILED = 1555,
        GET_LOCAL_ACCOUNT_FAILED = 1556,
        GET_DOMAIN_ACCOUNT_FAILED = 1557,

        // Client
        ENDUSERELEVATION_CLIENT_REGISTERED = 1558,
        ENDUSERELEVATION_CLIENT_NOT_FOUND = 1559,
        ENDUSERELEVATION_CLIENT_UNREGISTERED = 1560,
        ENDUSERELEVATION_CLIENT_UNKNOWN_COMMAND = 1561,
        ENDUSERELEVATION_CLIENT_ERROR = 1562,
        ENDUSERELEVATION_CLIENT_COMMAND = 1563,
        ENDUSERELEVATION_COMMAND_FAILED = 1564,

        // Configuration
        ENDUSERELEVATION_CONFIG_ENABLED = 1565,
        ENDUSERELEVATION_CONFIG_DISABLED = 1566,
        ENDUSERELEVATION_CONFIG_FAILED = 1567,
        ENDUSERELEVATION_CONFIG_UPDATE = 1568,

        // Request
        ENDUSERELEVATION_REQUEST_ERROR = 1569,
        ENDUSERELEVATION_ACTIVATION_ERROR = 1570,
        ENDUSERELEVATION_COMPLETE_ERROR = 1571,
        ENDUSERELEVATION_REQUEST_SUCCESS = 1572,
        ENDUSERELEVATION_REQUEST_DENIED = 1573,
        ENDUSERELEVATION_REQUEST_COMPLETED = 1574,
        /// <summary>
        /// Closes the elevation range at its stated bound: 1550 plus 25 gives 1575, so all 26 ids
        /// in that block are taken.
        /// </summary>
        ENDUSERELEVATION_REQUEST_ACTIVATED = 1575
    }
}
