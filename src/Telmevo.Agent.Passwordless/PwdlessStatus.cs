using Telmevo.Agent.FenvoDex.Models;

namespace Telmevo.Agent.Passwordless
{
    /// <summary>
    /// Values of PasswordlessResponse.Status, which holds the cloud's RequestStatus as an int.
    /// </summary>
    public static class PwdlessStatus
    {
        /// <summary>
        /// The request is waiting for the user to approve it on a device.
        /// </summary>
        public const int Waiting = (int)RequestStatus.REQUESTED;
        public const int Rejected = (int)RequestStatus.REJECTED;
    }
}
