// Stand-in for sc.exe: "triggerinfo <service> <trigger> ..." sets the host model's service triggers.
using System;
using System.Linq;
using WindowsHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 3 || !args[0].Equals("triggerinfo", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Usage: sc triggerinfo <service name> <trigger> ...");
            return 1;
        }
        bool found = false;
        HostModel.Update(m =>
        {
            var service = m.Services.FirstOrDefault(s => s.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
            if (found = service != null)
                service.Triggers = args.Skip(2).ToList();
        });
        if (!found)
        {
            Console.WriteLine("[SC] OpenService FAILED 1060:\r\n\r\nThe specified service does not exist as an installed service.");
            return 1060;
        }
        Console.WriteLine("[SC] ChangeServiceConfig2 SUCCESS");
        return 0;
    }
}
