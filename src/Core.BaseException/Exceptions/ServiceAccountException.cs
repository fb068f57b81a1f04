/*
 * Carries no text; Message is the base prefix with nothing appended.
 */
namespace Core.BaseException.Exceptions
{
    public class ServiceAccountException : TelmevoBaseException
    {
        public ServiceAccountException()
        {
        }
    }
}
