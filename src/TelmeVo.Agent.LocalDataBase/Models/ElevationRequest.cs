using System;
using System.ComponentModel.DataAnnotations;

namespace TelmeVo.Agent.LocalDataBase.Models
{
    /// <summary>
    /// A timed elevation for one account. CompletedAt stays null while the request is still open.
    /// </summary>
    public class ElevationRequest
    {
        /// <summary>
        /// Stored as TEXT, the same as the primary key in the hand-written CREATE TABLE.
        /// </summary>
        [Key]
        public string RequestId { get; set; }
        /// <summary>
        /// Indexed as By_AccountSID but not unique, so one account can have several requests.
        /// </summary>
        public string AccountSID { get; set; }
        public DateTime ActivatedAt { get; set; }
        /// <summary>
        /// No unit is given here, and it is stored as an INTEGER column.
        /// </summary>
        public int Duration { get; set; }
        /// <summary>
        /// Nullable to match the CompletedAt column, which has no NOT NULL constraint.
        /// </summary>
        public DateTime? CompletedAt { get; set; }
    }
}
