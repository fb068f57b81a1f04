/*
 * Describes an updated directory user, identified by a Guid, with account state, contact details,
 * and flags for phone and password changes.
 */
using System;

namespace TelmeVo.Agent.Notifications.Models
{
    public class UpdatedADUser
    {
        /// <summary>
        /// A Guid here, whereas the local-user counterpart uses a string Id.
        /// </summary>
        public Guid UserId { get; set; }
        public string SamAccountName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public DateTime? AccountExpires { get; set; }
        public bool IsExpired { get; set; }
        public bool IsLocked { get; set; }
        public bool Enabled { get; set; }
        public bool Deleted { get; set; }
        public string OrganizationalUnit { get; set; }
        public string Email { get; set; }
        public string Mobile { get; set; }
        public bool phoneHasChanged { get; set; }
        public bool passwordHasChanged { get; set; }
        public DateTime? LastPasswordSet { get; set; }
    }
}
