using System.Collections.Generic;

namespace Core.Configuration
{
    /// <summary>
    /// Security groups the agent treats as privileged, and the readable names of the group SIDs
    /// that just-in-time commands may carry. The names are only used in messages.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Group names (cn) that the security-group list always includes, whatever groups the
        /// configuration selects.
        /// </summary>
        public static readonly IEnumerable<string> PrivilegedSecurityGroups = new List<string>
        {
            "Administrators",
            "Domain Admins",
            "Enterprise Admins",
            "Schema Admins",
            "Account Operators",
            "Server Operators",
            "Backup Operators",
            "Print Operators"
        };

        /// <summary>
        /// Directory groups by SID as the server sends them. Domain groups are written with
        /// "domain" in place of the domain's own SID and end in their relative id, which the
        /// directory service joins to this domain's SID.
        /// </summary>
        public static readonly Dictionary<string, string> AdSecurityGroupsSidMapping = new Dictionary<string, string>
        {
            { "S-1-5-32-544", "Administrators" },
            { "S-1-5-32-548", "Account Operators" },
            { "S-1-5-32-549", "Server Operators" },
            { "S-1-5-32-550", "Print Operators" },
            { "S-1-5-32-551", "Backup Operators" },
            { "S-1-5-32-555", "Remote Desktop Users" },
            { "S-1-5-21-domain-512", "Domain Admins" },
            { "S-1-5-21-domain-513", "Domain Users" },
            { "S-1-5-21-domain-518", "Schema Admins" },
            { "S-1-5-21-domain-519", "Enterprise Admins" },
            { "S-1-5-21-domain-520", "Group Policy Creator Owners" }
        };

        /// <summary>
        /// This machine's built-in groups by their well-known SID.
        /// </summary>
        public static readonly Dictionary<string, string> LocalSecurityGroupsSidMapping = new Dictionary<string, string>
        {
            { "S-1-5-32-544", "Administrators" },
            { "S-1-5-32-545", "Users" },
            { "S-1-5-32-546", "Guests" },
            { "S-1-5-32-547", "Power Users" },
            { "S-1-5-32-551", "Backup Operators" },
            { "S-1-5-32-555", "Remote Desktop Users" },
            { "S-1-5-32-558", "Performance Monitor Users" },
            { "S-1-5-32-559", "Performance Log Users" },
            { "S-1-5-32-562", "Distributed COM Users" },
            { "S-1-5-32-573", "Event Log Readers" },
            { "S-1-5-32-580", "Remote Management Users" }
        };
    }
}
