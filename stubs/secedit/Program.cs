// Stand-in for secedit.exe: "/export /cfg <file> [/quiet]" writes the host model's local security policy as secedit's UTF-16 INI export.
using System;
using System.Linq;
using System.Text;
using WindowsHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        int cfg = Array.FindIndex(args, a => a.Equals("/cfg", StringComparison.OrdinalIgnoreCase));
        if (!args.Any(a => a.Equals("/export", StringComparison.OrdinalIgnoreCase)) || cfg < 0 || cfg + 1 >= args.Length)
        {
            Console.Error.WriteLine("Usage: secedit /export /cfg <filename> [/quiet]");
            return 1;
        }
        var ini = new StringBuilder("[Unicode]\r\nUnicode=yes\r\n[System Access]\r\n");
        lock (HostModel.Sync)
        {
            var local = HostModel.Current.Local;
            var p = local.Policy;
            var admin = local.Users.First(u => u.Sid.EndsWith("-500"));
            var guest = local.Users.First(u => u.Sid.EndsWith("-501"));
            void Line(string key, object value) => ini.Append(key).Append(" = ").Append(value).Append("\r\n");
            Line("MinimumPasswordAge", p.MinimumPasswordAge);
            Line("MaximumPasswordAge", p.MaximumPasswordAge <= 0 ? -1 : p.MaximumPasswordAge);
            Line("MinimumPasswordLength", p.MinimumPasswordLength);
            Line("PasswordComplexity", p.PasswordComplexity);
            Line("PasswordHistorySize", p.PasswordHistorySize);
            Line("LockoutBadCount", p.LockoutBadCount);
            if (p.LockoutBadCount > 0)
            {
                Line("ResetLockoutCount", p.ResetLockoutCount);
                Line("LockoutDuration", p.LockoutDuration <= 0 ? -1 : p.LockoutDuration);
            }
            Line("RequireLogonToChangePassword", 0);
            Line("ForceLogoffWhenHourExpire", 0);
            Line("NewAdministratorName", $"\"{admin.Name}\"");
            Line("NewGuestName", $"\"{guest.Name}\"");
            Line("ClearTextPassword", 0);
            Line("LSAAnonymousNameLookup", 0);
            Line("EnableAdminAccount", admin.Enabled ? 1 : 0);
            Line("EnableGuestAccount", guest.Enabled ? 1 : 0);
        }
        ini.Append("[Version]\r\nsignature=\"$CHICAGO$\"\r\nRevision=1\r\n");
        System.IO.File.WriteAllText(args[cfg + 1], ini.ToString(), Encoding.Unicode);
        if (!args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)))
            Console.WriteLine("The task has completed successfully.");
        return 0;
    }
}
