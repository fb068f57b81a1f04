using TelmeVo.Agent.Notifications.Models;
using System;

namespace TelmeVo.Agent.Notifications.Interfaces
{
    /// <summary>
    /// Interface to provide a Begin Listen method and stop listen method
    /// </summary>
    public interface INotifierChanges
    {
        /// <summary>
        /// Method to begin listening to notifications changes
        /// </summary>
        /// <param name="response">Notification response with result</param>
        /// <param name="error">Callback with exception to show an error</param>
        void BeginListening(Action<ChangedObjectValues> response, Action<Exception> error);

        /// <summary>
        /// Method to stop listening to notification changes
        /// </summary>
        void StopListening();
    }
}
