using Core.CommandsAPI.Enums;
using Core.SocketClient.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.CommandsAPI.Utils
{
    public class CommandUtils
    {
        #region Methods

        /// <summary>
        /// Parses a command name case-insensitively, for example "chgpwd" fails but "changepwd"
        /// maps to ChangePwd; any text that is not a member name yields Commands.None instead of
        /// throwing.
        /// </summary>
        public Commands GetParsedCommand(string text)
        {
            Commands command;
            try
            {
                // Enum.Parse also accepts numeric strings, so "3" parses to ChangePwd and an
                // undefined number such as "999" is returned as an unnamed value rather than None.
                command = (Commands)Enum.Parse(typeof(Commands), text, true);
            }
            catch
            {
                command = Commands.None;
            }
            return command;
        }

        /// <summary>
        /// Returns an empty list when the property is absent or null, so callers can iterate
        /// without a null check.
        /// </summary>
        public List<string> GetStringsFromParam(JObject jsonObject, string property)
        {
            JToken properties;
            jsonObject.TryGetValue(property, out properties);
            var list = properties?.Select(str => str.ToString()).ToList();
            return list ?? new List<string>();
        }

        public bool GetBooleanValueFromParam(JObject jsonObject, string propertyName)
        {
            JToken property;
            jsonObject.TryGetValue(propertyName, out property);
            // A missing property reads as false; a present value that cannot convert to bool
            // throws.
            return property != null && (bool)property;
        }

        public string GetStringValueFromParam(JObject jsonObject, string propertyName)
        {
            JToken property;
            jsonObject.TryGetValue(propertyName, out property);
            // A missing property yields an empty string rather than null.
            return property?.ToString() ?? "";
        }

        public int GetIntValueFromParam(JObject jsonObject, string propertyName)
        {
            JToken property;
            jsonObject.TryGetValue(propertyName, out property);
            // A missing property yields 0, so absence cannot be told apart from an explicit zero;
            // non-numeric or out-of-range values throw.
            return property != null ? (int)property : 0;
        }

        public bool ContainsProperty(JObject jsonObject, string property)
        {
            return jsonObject.ContainsKey(property);
        }

        #endregion
    }
}
