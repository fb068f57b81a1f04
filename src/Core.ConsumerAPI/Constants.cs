/*
 * Shared message strings for argument errors and for a successful API reply with no body.
 */
namespace Core.ConsumerAPI
{
    public class Constants
    {
        public const string InvalidArgument = "Invalid argument";
        /// <summary>
        /// Used when the call reports success but the response body is empty.
        /// </summary>
        public const string EmptyAPIResponse = "The agent installer received a success response from WelbeNia, but the response body is empty. Be sure that you don't have any proxy or middleware that could affect the agent communication";
    }
}
