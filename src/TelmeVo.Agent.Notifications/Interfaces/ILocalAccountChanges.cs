using System;

namespace TelmeVo.Agent.Notifications.Interfaces
{
    /// <summary>
    /// Interface to listen to notifications of changes to this machine's local accounts
    /// </summary>
    public interface ILocalAccountChanges : INotifierChanges, IDisposable
    {
    }
}
