using System;
using System.Threading;

namespace Telmevo.Desktop.App.Utils
{
    /// <summary>
    /// Keeps at most one running copy per machine and user (or per machine), by owning a named
    /// mutex for the life of the process.
    /// </summary>
    public static class WpfSingleInstance
	{
		private static bool AlreadyProcessedOnThisInstance = false; // tracks if multiple App.xaml.cs are processed on single instance
		private static Mutex mutex;

		internal static void Make(string appName, bool uniquePerUser = true)
		{
			if (AlreadyProcessedOnThisInstance)
				return;
			AlreadyProcessedOnThisInstance = true; // ignore second time
			// create unique app name
			var mutexName = (uniquePerUser)
				? appName + @"-" + Environment.MachineName + @"-" + Environment.UserDomainName + @"-" + Environment.UserName
				: appName + @"-" + Environment.MachineName;
			// mutex create
			bool createdNew;
			try
			{
				// The mutex is held in a static field so it stays owned; if creation throws, the
				// app treats it as already running and exits.
				mutex = new Mutex(true, mutexName, out createdNew);
			}
			catch ( Exception error )
			{
				createdNew = false;
			}

			if (createdNew) return; // ok
			Environment.Exit(0); // app is already running
		}
	}
}
