// Example: the installer's part, which is not in the first commit. "validate <url>" runs InstallValidation's checks as
// the installer does before installing; "create|remove <account> <domain>" runs MSAHelper for the agent's service account.
using System;
using Core.MSAHelper;
using Telmevo.Agent.InstallerValidation;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "validate")
        {
            var validation = new InstallValidation();
            Report("Network availability", validation.CheckNetworkAvailability(), Constants.NetworkAvailabilityPass, Constants.NetworkAvailabilityFail);
            Report("Internet access", validation.ValidateInternetResponse().Result, Constants.InternetAccessPass, Constants.InternetAccessFail);
            Report("WelbeNia status", validation.ValidateWelbeNiaStatus().Result, Constants.WelbeNiaStatusPass, Constants.WelbeNiaStatusFail);
            Console.WriteLine($"DNS resolution of {args[1]}: {validation.CheckDnsResolution(args[1])}");
            return 0;
        }
        if (args.Length == 3 && (args[0] == "create" || args[0] == "remove"))
        {
            var msa = new MSAHelper(args[1], args[2]);
            try
            {
                if (args[0] == "create")
                    msa.CreateAndInstallMSA();
                else
                    msa.RemoveMSA();
                Console.WriteLine($"{args[0]} {args[1]}: done");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine($"{args[0]} {args[1]}: {e.Message}");
                return 1;
            }
        }
        Console.Error.WriteLine("Usage: InstallerCalls validate <url> | create <account> <domain> | remove <account> <domain>");
        return 2;
    }

    /// <summary>Only Constants.Success passes; any other result is a failure code or an exception's message.</summary>
    private static void Report(string check, string result, string pass, string fail)
    {
        Console.WriteLine($"{check}: {result}");
        Console.WriteLine("  " + (result == Constants.Success ? pass : fail));
    }
}
