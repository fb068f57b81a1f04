/*
 * Kinds of directory object a change notification can describe.
 */
namespace TelmeVo.Agent.Notifications.Enums
{
    public enum ChangeObjectTypes
    {
        User,
        GroupPolicy,
        SecurityGroup
    }
}
