// Stand-in for a user's logon at this machine (Windows' logon screen, or LogonUser for the other types):
// "<account> <password> [logon type]" logs the account on with its password; the host model records a granted
// logon as Security event 4624 with its type (default 2, interactive).
using System;
using WindowsHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2 || args.Length > 3)
        {
            Console.Error.WriteLine("Usage: logon <DOMAIN\\user | .\\user | user@domain> <password> [logon type: 2 interactive, 3 network, 4 batch, 5 service, 10 remote interactive]");
            return 1;
        }
        if (!HostModel.Logon(args[0], args[1], args.Length == 3 ? int.Parse(args[2]) : 2))
        {
            Console.WriteLine("The user name or password is incorrect, or the account is locked out or disabled.");
            return 1;
        }
        Console.WriteLine("Logged on.");
        return 0;
    }
}
