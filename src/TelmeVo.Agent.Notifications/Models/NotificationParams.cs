/*
 * Bundles the services passed to notification initialization: logging, configuration, directory,
 * local account, domain, local database and message queue access.
 */
using Core.ADService;
using Core.Configuration;
using Core.DomainService.Interfaces;
using Core.EventLogger;
using Core.LocalAccountService;
using Core.MessagingQueue;
using TelmeVo.Agent.LocalDataBase;

namespace TelmeVo.Agent.Notifications.Models
{
    public class NotificationParams
    {
        public IEventLogger EventLogger { get; set; }
        public IConfiguration Configuration { get; set; }
        public IADService ADService { get; set; }
        public ILocalAccountService LocalAccountService { get; set; }
        public IDomainService DomainService { get; set; }
        public ILocalDataBase LocalDataBase { get; set; }
        public IMessageQueue MessageQueue { get; set; }
    }
}
