/*
 * Pairs a change's object kind with its untyped changed values.
 */
using TelmeVo.Agent.Notifications.Enums;

namespace TelmeVo.Agent.Notifications.Models
{
    public class ChangedObjectValues
    {
        public ChangeObjectTypes ObjectType { get; set; }
        public object ChangedValues { get; set; }
    }
}
