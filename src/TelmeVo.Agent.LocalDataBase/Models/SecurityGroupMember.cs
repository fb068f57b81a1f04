using System.ComponentModel.DataAnnotations;

namespace TelmeVo.Agent.LocalDataBase.Models
{
    /// <summary>
    /// Each row is one member of one group. A group with N members takes N rows.
    /// </summary>
    public class SecurityGroupMember
    {
        /// <summary>
        /// A surrogate key, so nothing stops the same group and member pair being stored twice.
        /// </summary>
        [Key]
        public long Id { get; set; }

        /// <summary>
        /// The security group distinguished name.
        /// </summary>
        [Required]
        public string GroupName { get; set; }

        /// <summary>
        /// This could be either a user SID or a group SID. If it's a group SID that means
        /// there are nested groups.
        /// </summary>
        [Required]
        public string GroupMemberId { get; set; }

        /// <summary>
        /// Required, so a row cannot be saved without it, even when the member is a nested group.
        /// </summary>
        [Required]
        public string SamAccountName { get; set; }
    }
}
