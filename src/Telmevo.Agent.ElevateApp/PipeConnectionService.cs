/*
 * Runs the elevation client's command listener as a hosted background loop and passes outgoing
 * messages through to the same client.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Core.EventLogger;
using Microsoft.Extensions.Hosting;
using Telmevo.ElevateApp;

namespace Telmevo.Agent.ElevateApp
{
	public class PipeConnectionService : BackgroundService
	{
		private readonly IEndUserElevationClient _elevationClient;
		private readonly IEventLogger _eventLogger;

		public PipeConnectionService(IEndUserElevationClient elevationClient, IEventLogger eventLogger)
		{
			this._elevationClient = elevationClient;
			this._eventLogger = eventLogger;
		}

		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			// Each return or failure of ListenForCommands leads to another call until the host
			// stops. A failure is logged with code 4001 and followed by a five-second pause, and
			// cancelling during that pause ends the loop by throwing.
			while ( !stoppingToken.IsCancellationRequested )
			{
				try
				{
					await this._elevationClient.ListenForCommands(stoppingToken);
				}
				catch ( Exception ex )
				{
					this._eventLogger.Log(
						"Failed to connect to the pipe: " + ex.Message,
						EventLogEntryType.Error,
						4001
					);
					await Task.Delay(5000, stoppingToken);
				}
			}
		}

		public async Task SendMessageAsync(object command)
		{
			await _elevationClient.SendMessageAsync(command);
		}
	}
}
