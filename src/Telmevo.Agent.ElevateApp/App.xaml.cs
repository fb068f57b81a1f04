/*
 * Runs a tray-resident WPF app that offers the signed-in user a request for administrative access.
 * The constructor enforces a single instance and builds a generic host whose container supplies
 * the logger, the elevation configuration and the elevation client. It then either shuts down
 * (when started with origin=tray) or initialises the client and the tray icon. Choosing the tray
 * menu item relaunches the same executable elevated with --origin=tray. UpdateConfig is handed to
 * the client so that configuration can refresh the tray, and the host's pipe service runs between
 * OnStartup and OnExit.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Core.Configuration;
using Core.EventLogger;
using Core.EventLogger.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telmevo.Desktop.App.Utils;
using Telmevo.ElevateApp;
using Application = System.Windows.Application;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

namespace Telmevo.Agent.ElevateApp
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Win32 error code that Process.Start raises when the user declines the UAC prompt;
		/// RunSelfAsAdmin catches it and ignores it.
		/// </summary>
		private const int ERROR_CANCELLED_BY_USER = 1223;
		private readonly IHost host;
		private IEventLogger _eventLogger;
		private IEndUserElevationClient _elevationClient;
		private IEndUserElevationConfiguration _endUserElevationConfig;
		private ITrayIcon trayIcon;
		public IServiceProvider ServiceProvider { get; private set; }


		public App()
		{
			// The app keeps running with no open windows and ends only on an explicit Shutdown
			// call.
			this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			// Exits the process at once if another instance for this machine and user already
			// holds the named mutex.
			WpfSingleInstance.Make("TelmevoElevateApp");
			var args = Environment.GetCommandLineArgs();
			this.host = Host.CreateDefaultBuilder(args)
				.ConfigureServices(
					(context, services) =>
					{
						this.ConfigureServices(context.Configuration, services);
					}
				)
				.ConfigureAppConfiguration((hostingContext, config) => { config.AddCommandLine(args); }).Build();

			// The elevated relaunch from RunSelfAsAdmin passes --origin=tray. That instance shuts
			// down without creating the client or the tray, so _elevationClient stays null and the
			// null-conditional call below is skipped.
			if ( host.Services.GetService<IConfiguration>()["origin"] == "tray" )
			{
				this.Shutdown();
			}
			else
			{
				this._endUserElevationConfig = host.Services.GetRequiredService<IEndUserElevationConfiguration>();
				this._eventLogger = host.Services.GetRequiredService<IEventLogger>();
				this._elevationClient = host.Services.GetRequiredService<IEndUserElevationClient>();
				this._elevationClient.Init(this._eventLogger, this._endUserElevationConfig);
				this.InitializeTray();
			}

			this._elevationClient?.SetUpdateConfigAction(UpdateConfig);
		}

		private void InitializeTray()
		{
			this.trayIcon = new TrayIcon();
			var menu = new System.Collections.Generic.List<MenuOption>()
			{
				new MenuOption()
				{
					Name = "Request Administrative Access",
					Index = 0,
					Enabled = true,
					ClickHandler = OpenEndUserElevation
				}
			};
			Icon icon =  new Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Assets/companyIcon.ico")).Stream);
			trayIcon.InitializeTray(icon, menu);


			UpdateConfig();
		}

		public void UpdateConfig()
		{
			// trayIcon is set only by InitializeTray, so a call made before it, or in the
			// tray-origin instance, does nothing.
			if ( this.trayIcon == null )
				return;
			this.trayIcon.EnableTray(this._endUserElevationConfig.IsEndUserElevationEnabled());

			try
			{
				Icon icon = null;
				var iconPath = this._endUserElevationConfig.GetIconPath();
				// A configured icon file is used only if it exists; otherwise the embedded company
				// icon is used. Load failures are logged, not thrown.
				if ( !string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
				{
					icon = new Icon(iconPath);
				}
				else
				{
					icon = new Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Assets/companyIcon.ico")).Stream);
				}

				this.trayIcon.UpdateIcon(icon);
			}
			catch ( Exception e )
			{
				this._eventLogger.Log(
					"Unable to set tray icon: " + e.Message,
					EventLogEntryType.Error,
					(int)LoggerCodes.ENDUSERELEVATION_CONFIG_FAILED
				);
			}
		}

		private void OpenEndUserElevation(object sender, EventArgs e)
		{
			this.RunSelfAsAdmin();
		}

		public void RunSelfAsAdmin()
		{
			try
			{
				var exeFile = Assembly.GetExecutingAssembly().Location;
				if ( File.Exists(exeFile) )
				{
					// UseShellExecute with the runas verb raises the UAC prompt, and the new
					// process sees --origin=tray.
					var startInfo = new ProcessStartInfo
					{
						FileName = exeFile,
						UseShellExecute = true,
						Verb = "runas",
						Arguments = "--origin=tray",
					};

					var process = new Process
					{
						StartInfo = startInfo
					};
					process.Start();
				}
			}
			catch ( Win32Exception e ) when ( e.NativeErrorCode == ERROR_CANCELLED_BY_USER )
			{
				// This is what happens when a user presses "No" when prompted to allow the admin action.
			}
			catch ( Exception e )
			{
				this._eventLogger.Log(
					"Unable to run UAC prompt: " + e.Message,
					EventLogEntryType.Error,
					(int)LoggerCodes.ENDUSERELEVATION_CLIENT_ERROR
				);
			}
		}

		private void ConfigureServices(IConfiguration configuration, IServiceCollection services)
		{
			services.AddSingleton<IEventLogger, EventLogger>();
			services.AddSingleton<IEndUserElevationConfiguration, EndUserElevationConfiguration>();
			services.AddSingleton<IEndUserElevationClient, EndUserElevationClient>();
			services.AddHostedService<PipeConnectionService>();
			services.AddSingleton<PipeConnectionService>();
			services.AddTransient<ResponseDialog>();
			// The App instance itself is registered so that services can resolve it.
			services.AddSingleton<App>(this);
		}

		protected override async void OnStartup(StartupEventArgs e)
		{
			// The host, and with it the pipe service, starts before the base startup runs.
			await host.StartAsync();
			base.OnStartup(e);
		}

		protected override async void OnExit(ExitEventArgs e)
		{
			using ( host )
			{
				// Gives hosted services up to five seconds to stop, then disposes the host.
				await host.StopAsync(TimeSpan.FromSeconds(5));
			}

			base.OnExit(e);
		}
	}
}
