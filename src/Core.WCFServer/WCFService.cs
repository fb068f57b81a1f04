/*
 * Forwards credential checks over a local named pipe to a service implementing
 * IValidateCredentials, and turns any failure into an unsuccessful response instead of throwing.
 * Init must run first to set the logger and a placeholder factory. Each ValidateCredentials call
 * then builds a new factory and proxy, makes one call and closes the factory. Start and Stop act
 * only on a static host shared by every instance.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using Core.EventLogger;
using Core.EventLogger.Enums;

namespace Core.WCFServer
{
    /// <summary>
    /// the class WCFService implements the IWCFServer contract on the said machine,
    /// it forwards credential validation requests to the local named pipe service
    /// </summary>
    public class WCFService : IWCFServer
    {
        private static ServiceHost serviceHost;
        private ChannelFactory<IValidateCredentials> pipeFactory;
        IValidateCredentials pipeProxy;

        private IEventLogger _eventLogger;

        public void Init(IEventLogger eventLogger)
        {
            // Must be set before ValidateCredentials, because its error handlers log through this
            // logger.
            _eventLogger = eventLogger;

            // This factory has no endpoint, and it is never opened, so the first
            // ValidateCredentials call replaces it through CreateChannel.
            pipeFactory = new ChannelFactory<IValidateCredentials>();
        }

        public ValidateCredentialsResponse ValidateCredentials(string username, string password, string domain)
        {
            var result = new ValidateCredentialsResponse();

            try
            {
                // A factory from Init, or one closed by an earlier call, is not Opened, so in
                // practice every call gets a fresh factory and proxy.
                if (pipeFactory.State != CommunicationState.Opened)
                {
                    CreateChannel();
                }
                result = pipeProxy.ValidateCredentialsImpersonate(username, password, domain);

                // Closing the factory also closes its proxy. If Close throws, the reply already
                // held in result is kept, but the handlers below overwrite its Success and
                // Message.
                pipeFactory.Close();
                return result;

            }
            catch (TimeoutException exception)
            {
                // Abort is used instead of Close because Close on a faulted channel throws again.
                // Abort leaves the factory Closed, so the next call rebuilds it.
                pipeFactory.Abort();
                var msg = string.Format("Timeout error: {0} \n stacktrace: {1} \n data: {2} \n source: {3}",
                    exception.Message, exception.StackTrace, exception.Data, exception.Source);
                // All three handlers log under the same code and return the formatted text as
                // Message.
                _eventLogger.Log("Error: " + msg, EventLogEntryType.Error, (int)LoggerCodes.CACHED_CREDENTIAL_FAILED);
                result.Success = false;
                result.Message = msg;
            }
            catch (CommunicationException exception)
            {
                pipeFactory.Abort();
                var msg = string.Format("Communication error: {0} \n stacktrace: {1} \n data: {2} \n source: {3}",
                    exception.Message, exception.StackTrace, exception.Data, exception.Source);
                _eventLogger.Log("Error: " + msg, EventLogEntryType.Error, (int)LoggerCodes.CACHED_CREDENTIAL_FAILED);
                result.Success = false;
                result.Message = msg;
            }
            catch (Exception exception)
            {
                // Catches anything else, such as a failure while building the channel, with the
                // same abort, log and report steps.
                pipeFactory.Abort();
                var msg = string.Format("message: {0} \n stacktrace: {1} \n data: {2} \n source: {3}",
                    exception.Message, exception.StackTrace, exception.Data, exception.Source);
                _eventLogger.Log("Error: " + msg, EventLogEntryType.Error, (int)LoggerCodes.CACHED_CREDENTIAL_FAILED);
                result.Success = false;
                result.Message = msg;
            }

            // Reached only after a handled exception, with Success false and the diagnostic text
            // in Message.
            return result;
        }

        private void CreateChannel()
        {
            // These lines hold the only endpoint settings, so calls succeed only if a service is
            // listening at this local pipe address.
            pipeFactory = new ChannelFactory<IValidateCredentials>(
                new NetNamedPipeBinding(),
                new EndpointAddress("net.pipe://localhost/Telmevo/ValidateCredentials"));
            pipeProxy = pipeFactory.CreateChannel();
        }

        /// <summary>
        /// start the WCFService, if a host already exists, closes it
        /// </summary>
        public void Start()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
            }
        }

        /// <summary>
        /// stop the WCFService on the machine, closes and releases the host
        /// </summary>
        public void Stop()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                // Clearing the shared static reference lets a later Start or Stop see that no host
                // exists.
                serviceHost = null;
            }
        }
    }
}
