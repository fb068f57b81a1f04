using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TelmeVo.Agent.LocalDataBase.Models
{
    /// <summary>
    /// A queued message row. The payload is kept as text, and the flags say how it should be
    /// handled.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// A long key, so SQLite assigns the value when the row is inserted.
        /// </summary>
        [Key]
        public long Id { get; set; }

        /// <summary>
        /// This is used when we send messages to and from Qpinit to TelmeVo.Service.
        /// </summary>
        public Guid? RefId { get; set; }

        /// <summary>
        /// The ntext type name is passed through to SQLite, which treats it as TEXT.
        /// </summary>
        [Required]
        [Column(TypeName = "ntext")]
        public string Payload { get; set; }

        /// <summary>
        /// If this message is and update and not new, set to true.
        /// </summary>
        public bool IsUpdate { get; set; }

        /// <summary>
        /// Represents whether the message should be delayed. This could be used when a user
        /// unsuccessfully logs in, a delayed event can be broadcasted later.
        /// </summary>
        public bool IsDelayed { get; set; }
    }
}
