using Core.EventLogger;
using Newtonsoft.Json.Linq;
using Telmevo.Agent.FenvoDex;
using Telmevo.Agent.FenvoDex.Models;
using System;
using System.Threading.Tasks;

namespace Telmevo.Agent.Passwordless
{
    public interface IPasswordless : IDisposable
    {
        /// <summary>
        /// Returns a bool so the caller can tell whether setup with the logger and API client
        /// succeeded.
        /// </summary>
        bool Init(IEventLogger eventLogger, IFenvoDex fenvoDex);
        /// <summary>
        /// Sends the email and request ID to the backend API and returns its response
        /// asynchronously.
        /// </summary>
        Task<PasswordlessResponse> ProcessRequest(string email, string requestID);

        /// <summary>
        /// Approves the request and supplies the username and password for the sign-in.
        /// </summary>
        void ApproveRequest(string requestId, string username, string password);
        /// <summary>
        /// Denies a request submitted to the Telmevo API
        /// </summary>
        void DenyRequest(string requestId);

        /// <summary>
        /// Rejects a request submitted to the Telmevo API
        /// </summary>
        void RejectRequest(string requestId, string reason);
    }
}
