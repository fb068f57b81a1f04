/*
 * Declares the agent's scheduling and maintenance operations: managing the updater scheduled task,
 * restarting the agent, and rotating local service and scheduled-task account passwords. Init
 * supplies the dependencies the rest rely on.
 */
using System.Collections.Generic;
using System.Security;
using Core.TaskHelper.Models;
using Microsoft.Win32.TaskScheduler;
using Core.User.Common.Models;

namespace Core.TaskHelper.Interfaces
{
    public interface ITaskHelper
    {
        bool Init(TaskHelperParams taskHelperParams);
        void RemoveTask();        
        void ForceUpdateTask();
        void ReprogramTask(string installPath, int minutes);

        void RestartAgentService();

        List<ServiceAccountsUpdateResults> UpdateLocalResources(string domain, List<ResetPasswords> passwords);

        Task CreateUpdateTask(string installPath);
    }
}
