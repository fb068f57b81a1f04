/*
 * Local-account counterpart of the directory update record, with a string user Id and no name,
 * organizational unit or mobile fields.
 */
using System;

namespace TelmeVo.Agent.Notifications.Models
{
    public class UpdatedLocalUser
    {
        public string UserId { get; set; }
        public string SamAccountName { get; set; }
        public DateTime? AccountExpires { get; set; }
        public bool IsExpired { get; set; }
        public bool IsLocked { get; set; }
        public bool Enabled { get; set; }
        public bool Deleted { get; set; }
        public string Email { get; set; }
        public bool phoneHasChanged { get; set; }
        public bool passwordHasChanged { get; set; }
        public DateTime? LastPasswordSet { get; set; }
    }
}
