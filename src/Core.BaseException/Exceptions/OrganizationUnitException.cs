namespace Core.BaseException.Exceptions
{
    public class OrganizationUnitException : TelmevoBaseException
    {
        /// <summary>
        /// Kept here because the base Message reads only GetMessage, not Exception's own message.
        /// </summary>
        public readonly string Msg;
        public OrganizationUnitException(string message = "Active Directory user moved to unsupported organizational unit(OU) and was deleted from Telmevo. Please move the user back to a supported OU and re - import to Telmevo.") : base(message)
        {
            Msg = message;
        }

        public override string Message => Msg ?? "";
    }
}
