using Core.ADService;
using Core.DomainService.Interfaces;
using System;

namespace TelmeVo.Agent.Notifications.Interfaces
{
    using System.Threading.Tasks;

    /// <summary>
    /// Interface to listen notification of AD changes
    /// </summary>
    public interface IADAccountChanges : INotifierChanges, IDisposable
    {
        /// <summary>
        /// Initialize AD changes notifier
        /// </summary>
        /// <param name="server">Domain Controller</param>
        bool Init(IDomainService domainService, IADService aDService, Func<Task> updatedDomainPolicyAsync, string server = "localhost");
    }
}
