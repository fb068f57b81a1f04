using System.Collections.Generic;

namespace Core.User.Common.Models
{
    /// <summary>
    /// The users whose password expires soon. Users may be a lazy query, so it is read when the
    /// reply is serialized.
    /// </summary>
    public class UserPasswordExpirationResponse
    {
        public IEnumerable<UserNotificationPasswordExpire> Users { get; set; }
    }
}
