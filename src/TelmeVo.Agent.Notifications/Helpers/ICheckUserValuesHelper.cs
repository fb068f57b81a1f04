/*
 * Contract for detecting user changes and copying them onto a stored record.
 */
using Core.User.Common;
using TelmeVo.Agent.LocalDataBase.Models;

namespace TelmeVo.Agent.Notifications.Helpers
{
    public interface ICheckUserValuesHelper
    {
        bool HasChanged(IQPUser changedValue, UserInfo user);
    }
}
