/*
 * Names the Sentry log folder and holds the DSN that tells the Sentry client where to send error
 * reports.
 */
namespace Core.Constants
{
    public class SentryLoggerConstants
    {
        public const string SentryLogFilesDirectoryName = "TelmevoSentryLogs";
        public static string DSN = "https://PUBLIC_KEY@ORGANIZATION_ID.ingest.sentry.io/PROJECT_ID";
    }
}
