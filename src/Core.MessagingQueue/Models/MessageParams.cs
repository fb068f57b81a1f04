/*
 * Holds the event logger, socket client and local database that MessageQueue.Init copies; Init
 * succeeds only when all three are set.
 */
namespace Core.MessagingQueue.Models
{
    public class MessageParams
    {
        public MessageParams() { }

        public EventLogger.IEventLogger EventLogger { get; set; }
        public SocketClient.ICommandService SocketClient { get; set; }

        public TelmeVo.Agent.LocalDataBase.ILocalDataBase LocalDataBase { get; set; }
    }
}
