namespace Core.BaseException.Exceptions
{
    public class ConfigurationDownloadException : TelmevoBaseException
    {
        /// <summary>
        /// Kept here because the base Message reads only GetMessage, not Exception's own message.
        /// </summary>
        public readonly string Msg;
        public ConfigurationDownloadException(string message) : base(message) { Msg = message; }

        public override string Message => $"Error while running an operation on Active Directory. {Msg}";
    }
}
