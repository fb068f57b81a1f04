namespace Core.BaseException.Exceptions
{
    public class ConfigurationDownloadException : TelmevoBaseException
    {
        public ConfigurationDownloadException(string message) : base(message) { }

        /// <summary>
        /// base.Message yields the generic agent text from GetMessage, after this prefix.
        /// </summary>
        public override string Message => $"Error while running an operation on Active Directory. {base.Message}";
    }
}
