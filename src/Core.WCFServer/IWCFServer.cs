using Core.EventLogger;

namespace Core.WCFServer
{
    public interface IWCFServer
    {
        /// <summary>
        /// Must run before ValidateCredentials, which uses the logger and the factory set here.
        /// </summary>
        void Init(IEventLogger eventLogger);

        /// <summary>
        /// start the WCFService on current machine.
        /// </summary>
        void Start();

        /// <summary>
        /// stop the WCFService on current machine.
        /// </summary>
        void Stop();

        /// <summary>
        /// Failures come back as Success false with a message rather than as exceptions.
        /// </summary>
        ValidateCredentialsResponse ValidateCredentials(string username, string password, string domain);
    }
}
