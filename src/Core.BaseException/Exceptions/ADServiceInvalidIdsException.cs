using System;

namespace Core.BaseException.Exceptions
{
    /// <summary>
    /// Derives from Exception, not TelmevoBaseException, so Message is exactly the text passed in.
    /// </summary>
    public class ADServiceInvalidIdsException : Exception
    {
        public ADServiceInvalidIdsException()
        {
        }

        public ADServiceInvalidIdsException(string message): base(message)
        {
        }

        public ADServiceInvalidIdsException(string message, Exception inner): base(message, inner)
        {
        }
    }
}
