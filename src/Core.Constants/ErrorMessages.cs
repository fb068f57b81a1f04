/*
 * Holds the user-facing messages for failures when creating, grouping, enabling or disabling
 * just-in-time accounts in the directory or on the local machine.
 */
namespace Core.Constants
{
    public class ErrorMessages
    {
        /// <summary>
        /// These are static fields, not const, so they are read at run time and cannot serve as
        /// switch case labels or attribute arguments.
        /// </summary>
        public static string JitAccountError = "The JIT account was successfully created but it couldn't be assigned to the privileged security group.";
        public static string JitCreationError = "Error Creating JIT AD Account command:";
        public static string JitGenericCreationError = "An error occurred trying to create the JIT account";
        public static string JitAlreadyExistsError = "Account with this username already exists";
        public static string JitSecGroupConflictError = "The JIT account was successfully created but it couldn't be assigned to the privileged security group.";
        /// <summary>
        /// Messages with {0} take the missing group name or names; the NotCreated variants report
        /// that no account was made, the others that it exists without the group.
        /// </summary>
        public static string JitSecGroupNotExistsError = "The JIT account was successfully created but the security group {0} does not exist.";
        public static string JitSecGroupConflictErrorNotCreated = "The JIT account was not created, it couldn't be assigned to the privileged security group(s).";
        public static string JitSecGroupNotExistsErrorNotCreated = "The JIT account was not created, the security group(s) {0} does not exist.";
        public static string JitCreateOuFailed = "Failed to create 'Just In Time Accounts' OU on Active Directory, please manually create this OU and try again.";
        public static string JitCreateSgFailed = "The security group(s) {0} does not exist in your directory. The account could not be created.";
        /// <summary>
        /// Like JitCreationError, this ends in a colon, so any detail is placed after it.
        /// </summary>
        public static string JitLocalCreationError = "Error Creating JIT Local Account command:";
        public static string JitGetSgFailed = "The security group {0} does not exist in your directory.";
        public static string JitSetSgFailed = "The security group could not be set.";
        public static string JitEnableFailed = "The JIT account could not be enabled.";
        public static string JitDisabledFailed = "The JIT account could not be disabled.";
    }
}
