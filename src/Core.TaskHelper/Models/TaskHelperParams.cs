/*
 * Carries the message queue, configuration and event logger that TaskHelper.Init copies into its
 * fields.
 */
using Core.Configuration;
using Core.EventLogger;
using Core.MessagingQueue;

namespace Core.TaskHelper.Models
{
    public class TaskHelperParams
    {
        public IMessageQueue MessageQueue { get; set; }
        public IConfiguration Configuration { get; set; }
        public IEventLogger EventLogger { get; set; }

    }
}
