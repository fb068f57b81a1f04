/*
 * Connects a named-pipe server to the FenvoDex service for passwordless logins. Init wires in the
 * logger and FenvoDex, registers this object with the PasswordlessServer and starts it. The server
 * then calls back into ProcessRequest for each login request. ApproveRequest, DenyRequest and
 * RejectRequest forward final outcomes to the server, which writes them to the connected pipe
 * client. Init must run first, because the logger and FenvoDex fields stay null until then.
 */
using System;
using Core.EventLogger;
using Core.EventLogger.Enums;
using System.Diagnostics;
using Telmevo.Agent.FenvoDex;
using System.Threading.Tasks;
using Telmevo.Agent.FenvoDex.Models;



namespace Telmevo.Agent.Passwordless
{
    public class Passwordless : IPasswordless, IDisposable
    {
        #region "Constructors"

        public Passwordless()
        {
            _server = new PasswordlessServer();
        }
        #endregion

        #region "Private Vars"
        private readonly PasswordlessServer _server;
        private IEventLogger _eventLogger;
        private IFenvoDex _fenvoDex;
        #endregion

        #region "Public Methods"
        public bool Init(IEventLogger eventLogger, IFenvoDex fenvoDex)
        {
            _eventLogger = eventLogger;
            // The back-reference has to be set before Start, because the server's background loop
            // may call ProcessRequest as soon as a client sends its first line.
            _server.Passwordless = this;
            _fenvoDex = fenvoDex;
            _server.Start(_eventLogger);

            return true;
        }

        public async Task<PasswordlessResponse> ProcessRequest(string email, string requestID)
        {
            // A null return covers both a failed call and an exception, and the server answers
            // either case with a "No response" rejection.
            PasswordlessResponse pwdlessResponse = null;
            try
            {
                pwdlessResponse = await _fenvoDex.PasswordlessLoginRequest(email, requestID);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the pipe loop never sees FenvoDex
                // failures directly.
                _eventLogger.Log($"Exception on ProcessRequest:{e.Message}", EventLogEntryType.Error, (int)LoggerCodes.PASSWORDLESS_PROCESSREQUEST_FAILED);
            }

            return pwdlessResponse;

        }

        public void ApproveRequest(string requestId, string username, string password)
        {
            _server.ApproveRequest(requestId, username, password);
        }

        public void DenyRequest(string requestId)
        {
            _server.DenyRequest(requestId);
        }

        public void RejectRequest(string requestId, string reason)
        {
            _server.RejectRequest(requestId, reason);
        }

        #endregion

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only the server is disposed here; the logger and FenvoDex handed to Init are
                    // left to whoever supplied them.
                    _server?.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }


    }
}
