/*
 * Performs the same check-and-copy as the directory helper, applied to local accounts with a
 * shorter property list. It reuses the Change<T> classes defined beside the directory helper, so
 * changes to those classes affect both helpers.
 */
using Core.User.Common;
using TelmeVo.Agent.LocalDataBase.Models;
using System;
using System.Collections.Generic;

namespace TelmeVo.Agent.Notifications.Helpers
{

    public class CheckLocalUserValuesHelper: ICheckUserValuesHelper
    {
        public bool HasChanged(IQPUser changedValue, UserInfo user)
        {
            // Eight properties are checked. Organizational unit, given name and surname are
            // neither compared nor copied for local accounts.
            var userChangesMap = new List<Change>
            {
                new Change<bool> {   PropertyName = nameof(UserInfo.Enabled)},
                new Change<bool> {   PropertyName = nameof(UserInfo.IsLocked) },
                new Change<DateTime?> {   PropertyName = nameof(UserInfo.AccountExpires) },
                new Change<string> {   PropertyName = nameof(UserInfo.SamAccountName) },
                new Change<string> {   PropertyName = nameof(UserInfo.Email)},
                new Change<DateTime?> {   PropertyName = nameof(UserInfo.LastPasswordSet) },
                new Change<string>(){ PropertyName = nameof(UserInfo.DisplayName)},
                new Change<bool>(){ PropertyName = nameof(UserInfo.UserCannotChangePassword)},
            };

            bool hasChanged = false;
            for (int i = 0; i < userChangesMap.Count; i++)
            {
                if (userChangesMap[i].HasChanged(changedValue, user))
                {
                    if (!hasChanged)
                    {
                        hasChanged = true;
                    }
                    userChangesMap[i].SetNewValue(changedValue, user);
                }
            }

            return hasChanged;
        }
    }
}
