/*
 * Contract for a disposable socket command client: Init takes its dependencies, and registered
 * async handlers receive incoming JSON messages, errors and connection changes, with message
 * handlers answering with a SocketClientCallback.
 */
using System;
using System.Threading.Tasks;
using Core.SocketClient.Models;
using Newtonsoft.Json.Linq;

namespace Core.SocketClient
{
	public interface ICommandService : IDisposable
	{
		void OpenPubsub();

		void OnMessageReceived(Func<JObject, Task<SocketClientCallback>> onMessageReceivedFunctionAsync);
		void OnMessageError(Func<Exception, Task> onMessageErrorFunctionAsync);
		void OnDisconnected(Action<string> onDisconnectedActionAsync);
		void OnConnected(Func<Task> onConnectedFunctionAsync);
		void OnConnectionErrorAsync(Func<Task> onConnectErrorFunctionAsync);
		void OnError(Func<Exception, Task> onErrorFunctionAsync);
		/// <summary>
		/// The ack function receives a bool, letting the caller react to the send's outcome
		/// asynchronously.
		/// </summary>
		Task SendMessage(bool isDelayed, object command, Func<bool, Task> ack);
		void Close();
		bool Init(SocketParams socketParams);

		bool SetAppVersion(string appVersion);
		bool IsConnected { get; }
	}
}
