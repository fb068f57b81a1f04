/*
 * Contract for the agent's notification component: it is initialized with NotificationParams and
 * also handles change listening, directory and local user syncs, login listening, domain policy
 * updates, and service account event notices.
 */
using TelmeVo.Agent.Notifications.Models;
using System;
using System.Threading.Tasks;

namespace TelmeVo.Agent.Notifications
{
    public interface INotificationManager : IDisposable
    {
        bool Init(NotificationParams notificationParams);
        bool StartChangeNotifier();
        Task SyncGroupsFromAD();
        Task SyncUsersFromAD();
        Task SyncLocalUsers();
        void BeginListenForWindowsLogins();
        Task UpdatedDomainPolicyAsync();
        Task SendPasswordFilterNotification(string username, string password);
        Task UpdateServiceAccountEventNotification(object updatedServiceResult);
        Task ServiceAccountRestartEventNotification(object serviceRestartedResults, bool isLocalAccounts);
    }
}
