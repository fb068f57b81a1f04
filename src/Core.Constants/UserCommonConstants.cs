/*
 * Message templates for failed user operations; each takes the user in {0}.
 */
namespace Core.Constants
{
    public class UserCommonConstants
    {
        public const string UserMessageError = "Error while performing operations for user: {0}.";
        public const string UserNotFoundError = "User '{0}' was not found.";
        public const string UserCannotChangePasswordError ="User '{0}' does not have permission to change his password.";
    }
}
