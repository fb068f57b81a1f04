/*
 * Holds the message templates for agent errors, grouped by where the failure arose: general,
 * directory operation, WMI call, configuration download or socket connection.
 */
namespace Core.Constants
{
    public class BaseExceptionContants
    {
        public const string MessageErrorDefault = "Unexpected error ocurred in Telmevo Agent. {0}";
        public const string OperationMessageError = "Error while running an operation on Active Directory. {0}";
        public const string WMIMessageError = "Error while calling Windows Management Instrumentation. {0}";
        public const string ConfigurationDownloadMessageError = "Error while retrieving agent configuration. {0}";
        /// <summary>
        /// Unlike the other messages here, this one has no {0} slot, so any detail passed to
        /// string.Format is dropped.
        /// </summary>
        public const string OrganizationUnitError = "Active Directory user moved to unsupported organizational unit(OU) and was deleted from Telmevo. Please move the user back to a supported OU and re - import to Telmevo.";
        public const string SocketConnectionMessageError = "Error while connecting to the socket. {0}";
    }
}
