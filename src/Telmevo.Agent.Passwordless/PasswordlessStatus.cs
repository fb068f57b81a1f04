/*
 * Lists the states of a passwordless request; an unassigned status defaults to UNREQUESTED, the
 * zero member.
 */
namespace Telmevo.Agent.Passwordless
{
    internal enum PasswordlessStatus
    {
        UNREQUESTED,
        REQUESTED,
        INVALID,
        NO_JIT_ACCESS,
        TIMED_OUT,
        APPROVED,
        DENIED,
        CANCELLED,
        INVALID_NUMBER_CHALLENGE,
        NO_PASSWORDLESS,
        NO_DEVICES,
        IS_ERROR
    }
}
