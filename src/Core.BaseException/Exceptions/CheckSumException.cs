using System;

namespace Core.BaseException.Exceptions
{
    /// <summary>
    /// Not a TelmevoBaseException, so catching that base type will not catch this.
    /// </summary>
    public class CheckSumException : Exception
    {
        public CheckSumException()
        {
        }

        public CheckSumException(string message) : base(message)
        {
        }

        public CheckSumException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
