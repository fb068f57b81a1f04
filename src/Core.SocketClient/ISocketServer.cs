/*
 * Disposable socket server contract: Init supplies a logger, SetMessageCallback takes the
 * PFMessage handler, and BeginListening starts listening.
 */
using Core.SocketClient.Models;
using System;
using System.Threading.Tasks;

namespace Core.SocketClient
{
    public interface ISocketServer : IDisposable
    {
        void Init(SocketServerParams socketServerParams);

		void SetMessageCallback(Func<PFMessage, Task> sendPFMessage);

        void BeginListening();
    }
}
