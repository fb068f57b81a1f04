/*
 * Holds the five agent role names and gives them as one list.
 */
using System.Collections.Generic;

namespace Core.Constants
{
    public class AgentRoles
    {
        public const string AD_SERVER = "AD Server";
        public const string AD_MEMBER = "AD Member";
        public const string AD_WORKSTATION = "AD Workstation";
        public const string SERVER = "Server";
        public const string WORKSTATION = "Workstation";

        /// <summary>
        /// Builds a new list per call, so callers may change it; order follows the fields.
        /// </summary>
        public static List<string> GetRoles()
        {
            return new List<string> { AD_SERVER, AD_MEMBER, AD_WORKSTATION, SERVER, WORKSTATION };
        }
    }
}
