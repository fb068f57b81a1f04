/*
 * Compares a freshly read user with its stored UserInfo property by property and copies each
 * differing value into the stored record. Each entry in a list of Change<T> objects names one
 * UserInfo property. Change<T> reads that property from both objects by reflection, decides
 * whether the two values differ, and on a difference writes the new value onto the UserInfo. The
 * caller gets true if anything changed and finds the stored record already updated.
 */
using Core.User.Common;
using TelmeVo.Agent.LocalDataBase.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelmeVo.Agent.Notifications.Helpers
{

    /// <summary>
    /// Checks eleven properties, including organizational unit, given name and surname, which the
    /// local-account helper leaves out.
    /// </summary>
    public class CheckADUserValuesHelper : ICheckUserValuesHelper
    {
        public bool HasChanged(IQPUser changedValue, UserInfo user)
        {
            // Each generic argument must match the property's runtime type, because ExtractValue
            // casts the reflected value to T. The DateTime? entries are what trigger the
            // second-precision date comparison.
            var userChangesMap = new List<Change>
            {
                new Change<bool> {   PropertyName = nameof(UserInfo.Enabled)},
                new Change<bool> {   PropertyName = nameof(UserInfo.IsLocked) },
                new Change<DateTime?> {   PropertyName = nameof(UserInfo.AccountExpires) },
                new Change<string> {   PropertyName = nameof(UserInfo.SamAccountName) },
                new Change<string> {   PropertyName = nameof(UserInfo.OrganizationalUnit)},
                new Change<string> {   PropertyName = nameof(UserInfo.Email)},
                new Change<DateTime?> {   PropertyName = nameof(UserInfo.LastPasswordSet) },
                new Change<string>(){ PropertyName = nameof(UserInfo.DisplayName)},
                new Change<string>(){ PropertyName = nameof(UserInfo.GivenName)},
                new Change<string>(){ PropertyName = nameof(UserInfo.Surname)},
                new Change<bool>(){ PropertyName = nameof(UserInfo.UserCannotChangePassword)},
            };

            bool hasChanged = false;
            // The loop does not stop at the first difference, so every changed property is copied
            // before returning.
            for (int i = 0; i < userChangesMap.Count; i++)
            {
                if (userChangesMap[i].HasChanged(changedValue, user))
                {
                    if (!hasChanged)
                    {
                        hasChanged = true;
                    }
                    // Mutates the caller's UserInfo in place, so HasChanged is not a read-only
                    // check.
                    userChangesMap[i].SetNewValue(changedValue, user);
                }
            }

            return hasChanged;
        }
    }

    /// <summary>
    /// Non-generic base that lets one list hold Change&lt;T&gt; entries of different T and call
    /// them uniformly.
    /// </summary>
    internal abstract class Change
    {
        public string PropertyName { get; set; }
        public abstract bool HasChanged(IQPUser changedValue, UserInfo user);
        public abstract void SetNewValue(IQPUser value, UserInfo user);
    }

    internal class Change<T> : Change
    {
        public override bool HasChanged(IQPUser changedValue, UserInfo user)
        {
            return HasChangedCore(changedValue, user);
        }

        protected virtual bool HasChangedCore(IQPUser changedValue, UserInfo user)
        {
            // Both sides are read by the same PropertyName. The IQPUser's runtime type and
            // UserInfo must each expose exactly one public property with that name, or Single
            // throws.
            T changedItem = ExtractValue(changedValue);
            T storedItem = ExtractValue(user);

            // A boxed non-null DateTime? reports DateTime from GetType, so this branch handles
            // DateTime? entries when both values are present.
            if (changedItem != null && storedItem != null)
            {
                if (changedItem.GetType() == typeof(DateTime) && storedItem.GetType() == typeof(DateTime))
                {
                    DateTime changedDate;
                    // Converting through text with the default format drops fractional seconds.
                    DateTime.TryParse(changedItem.ToString(), out changedDate);

                    DateTime storedDate;
                    DateTime.TryParse(storedItem.ToString(), out storedDate);

                    // Compares year through second only. For example, 10:15:30.2 and 10:15:30.9
                    // count as unchanged, while 10:15:30 and 10:15:31 differ.
                    if (changedDate.Year != storedDate.Year)
                        return true;
                    if (changedDate.Month != storedDate.Month)
                        return true;
                    if (changedDate.Day != storedDate.Day)
                        return true;
                    if (changedDate.Hour != storedDate.Hour)
                        return true;
                    if (changedDate.Minute != storedDate.Minute)
                        return true;
                    if (changedDate.Second != storedDate.Second)
                        return true;
                    return false;
                }
            }

            // For strings, default equality is ordinal and case-sensitive, and null against an
            // empty string counts as a change. For dates where only one side is null, this also
            // reports a change.
            return !EqualityComparer<T>.Default.Equals(changedItem, storedItem);
        }

        public override void SetNewValue(IQPUser value, UserInfo user)
        {
            var newValue = GetNewValue(value);

            // Writes by PropertyName through reflection, so the UserInfo property needs a public
            // setter whose type accepts a T.
            user.GetType().GetProperty(this.PropertyName).SetValue(user, newValue);
        }

        /// <summary>
        /// Virtual hook that lets a subclass change the value written without changing the value
        /// compared.
        /// </summary>
        protected virtual T GetNewValue(IQPUser value)
        {
            return ExtractValue(value);
        }

        protected T ExtractValue<TIn>(TIn source)
        {
            // Rejects an entry created without a name before any reflection happens.
            if (String.IsNullOrEmpty(this.PropertyName))
            {
                throw new NullReferenceException("PropertyName is not set");
            }

            var value = source.GetType().GetProperties().Single(pi => pi.Name == this.PropertyName).GetValue(source, null);

            // A null property value becomes default(T), which is null for string and DateTime?
            // entries.
            if (value == null)
            {
                return default(T);
            }

            return (T)value;
        }
    }
}
