using Core.BaseException;
using Core.Constants;

namespace Core.User.Common.Exceptions
{
    public class UserNotFoundException : TelmevoBaseException
    {
        /// <summary>
        /// The id or name that was looked up, as the caller gave it.
        /// </summary>
        public readonly string Id;

        public UserNotFoundException(string id)
        {
            Id = id;
        }

        protected override string GetMessage() => string.Format(UserCommonConstants.UserNotFoundError, Id);
    }
}
