namespace Core.BaseException.Exceptions
{
    public class OrganizationUnitException : TelmevoBaseException
    {
        /// <summary>
        /// Message resolves through GetMessage, so it shows the generic agent text, not this
        /// default.
        /// </summary>
        public OrganizationUnitException(string message = "Active Directory user moved to unsupported organizational unit(OU) and was deleted from Telmevo. Please move the user back to a supported OU and re - import to Telmevo.") : base(message)
        {
        }

        public override string Message => base.Message ?? "";
    }
}
