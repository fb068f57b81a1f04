/*
 * Reports a failed Active Directory operation; Message is a fixed prefix followed by the stored
 * text.
 */
namespace Core.BaseException.Exceptions
{
    public class OperationException : TelmevoBaseException
    {
        public readonly string Msg;
        public OperationException(string message)
        {
            Msg = message;
        }
        protected override string GetMessage() => $"Error while running an operation on Active Directory. {Msg}";
    }
}
