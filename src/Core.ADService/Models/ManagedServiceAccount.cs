/*
 * Plain record of one managed service account's name, GUID, directory path, logon name and
 * description.
 */
using System;

namespace Core.ADService.Models
{
    public class ManagedServiceAccount
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public string Path { get; set; }
        public string SamAccountName { get; set; }
        public string Description { get; set; }
    }
}
