/*
 * Installer exit codes that the updater treats as a completed install.
 */
namespace TelmeVo.Agent.Updater.Enums
{
    public enum MSIResultCodes
    {
        SUCCESS = 0,
        REBOOT_REQUIRED = 3010
    }
}
