/*
 * Runs the tray side of end-user elevation. It connects as a client to a local named pipe, reads
 * newline-delimited JSON commands, and shows a WPF response dialog for each status it receives. It
 * can also trigger a configuration refresh and write JSON replies back on the same pipe. Init must
 * be called before ListenForCommands, because the logger and configuration it stores are used by
 * both the read loop and SendMessageAsync.
 */
namespace Telmevo.ElevateApp
{
    using Core.Configuration;
    using Core.EventLogger;
    using Core.EventLogger.Enums;
    using Microsoft.Extensions.DependencyInjection;
    using Newtonsoft.Json;
    using Telmevo.Agent.FenvoDex.Models;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;
    using System.Threading.Tasks;

    public class EndUserElevationClient : IEndUserElevationClient
    {
        /// <summary>
        /// Pipe name the server must also use; the client connects to it on the local machine
        /// (".").
        /// </summary>
        private const string PipeName = "EndUserElevationTray";

        private IEventLogger _eventLogger;
        /// <summary>
        /// Optional callback run on SetConfigRequest; it is null-checked, so listening may start
        /// before it is set.
        /// </summary>
        private Action _updateConfigAction;
        private IEndUserElevationConfiguration _endUserElevationConfig;
        /// <summary>
        /// Non-null only while ListenForCommands is inside its reader/writer scope, which is the
        /// window in which SendMessageAsync can write.
        /// </summary>
        private StreamWriter _writer;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// The last dialog shown, kept so the next ReceiveDialogResponse can close it first and
        /// only one response dialog stays open.
        /// </summary>
        private ResponseDialog _currentDialog;

        /// <summary>
        /// The service provider is used to resolve a ResponseDialog for each dialog message instead
        /// of injecting one dialog instance.
        /// </summary>
        public EndUserElevationClient(IServiceProvider serviceProvider)
        {
            this._serviceProvider = serviceProvider;
        }

        public void Init(IEventLogger eventLogger, IEndUserElevationConfiguration endUserElevationConfig)
        {
            this._eventLogger = eventLogger;
            this._endUserElevationConfig = endUserElevationConfig;
        }

        public void SetUpdateConfigAction(Action updateConfigAction)
        {
            this._updateConfigAction = updateConfigAction;
        }

        /// <summary>
        /// Waits until the server pipe exists and accepts the connection, then runs the read loop
        /// until it ends. Cancelling during ConnectAsync ends the wait with an
        /// OperationCanceledException.
        /// </summary>
        public async Task ListenForCommands(System.Threading.CancellationToken cancellationToken)
        {
            using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous))
            {
                // Both StreamWriter and StreamReader are opened with leaveOpen, so disposing them
                // does not close the pipe; the outer using disposes it.
                await pipeClient.ConnectAsync(cancellationToken);

                // Use separate StreamWriter and StreamReader for sending and receiving data
                using (StreamWriter writer = new StreamWriter(pipeClient, Encoding.UTF8, 1024, leaveOpen: true))
                using (StreamReader reader = new StreamReader(pipeClient, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true))
                {
                    // Kept so SendMessageAsync can reply on the same pipe, and cleared when
                    // listening ends, before the writer is disposed.
                    this._writer = writer;
                    await ListenForCommands(pipeClient, reader, writer, cancellationToken);
                    this._writer = null;
                }
            }
        }

        /// <summary>
        /// Sends one JSON object per line, which is the same framing the read loop expects from the
        /// server; a null argument sends nothing.
        /// </summary>
        public async Task SendMessageAsync(object commandData)
        {
            if (commandData != null)
            {
                string json = JsonConvert.SerializeObject(commandData);

                // If no listener is active, the message is dropped and an error is logged rather
                // than thrown.
                if (this._writer != null)
                {
                    await this._writer.WriteLineAsync(json);
                    // Flushing pushes the line through the 1024-byte writer buffer so the server
                    // receives it immediately.
                    await this._writer.FlushAsync();
                }
                else
                {
                    this._eventLogger.Log("Pipe is not connected.", EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_ERROR);
                }
            }
        }

        /// <summary>
        /// Reads one line per pass and dispatches it by its command field. The loop stops on
        /// disconnect, cancellation, end of stream (a null line), an empty line, or JSON without a
        /// command. Cancellation is checked only before each read, so a read that is already
        /// waiting is not interrupted by the token.
        /// </summary>
        private async Task ListenForCommands(NamedPipeClientStream pipeClient, StreamReader reader, StreamWriter writer, System.Threading.CancellationToken cancellationToken)
        {
            while (pipeClient.IsConnected && !cancellationToken.IsCancellationRequested)
            {
                string line = await reader.ReadLineAsync();
                if (string.IsNullOrEmpty(line))
                {
                    break;
                }

                // Without a target type, Newtonsoft returns a JObject here, and a missing property
                // reads as null through dynamic. Text that is not valid JSON throws, and the
                // exception leaves the loop.
                dynamic message = JsonConvert.DeserializeObject(line);
                if (message == null || message.command == null)
                {
                    break;
                }

                // Dispatcher.Invoke is synchronous, so the pipe task waits until the dialog has
                // been built and shown before it reads the next command.
                if (message.command == EndUserElevationCommands.ReceiveDialogResponse)
                {
                    // A WPF window must be created and shown on the UI thread, not on this pipe task.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Close any previous dialog that was left open
                        this._currentDialog?.Close();

                        // The numeric status is cast to the enum. A value with no matching case
                        // still shows a dialog, carrying only the branding set below.
                        var status = (EndUserElevationStatus)message.status;
                        // GetRequiredService throws if ResponseDialog is not registered.
                        var responseDialog = this._serviceProvider.GetRequiredService<ResponseDialog>();
                        responseDialog.CompanyName = this._endUserElevationConfig.GetCompanyName();
                        responseDialog.LogoPath = this._endUserElevationConfig.GetLogoPath();
                        responseDialog.IconPath = this._endUserElevationConfig.GetIconPath();

                        switch (status)
                        {
                            case EndUserElevationStatus.Noop:
                                responseDialog.DialogTitle = "Thank you";
                                responseDialog.DialogMessage = "Your request has been submitted. You will receive an email once your administrator has processed it.";
                                break;
                            case EndUserElevationStatus.RequestPending:
                                responseDialog.DialogTitle = "Request Already Sent";
                                responseDialog.DialogMessage = "Your request has already been sent. You do not need to take any further action. You will receive an email notification once your administrator has processed it.";
                                break;
                            case EndUserElevationStatus.NotEnabled:
                                responseDialog.DialogTitle = "Request Admin Access";
                                responseDialog.DialogMessage = "This feature has not been enabled for your account.\r\n\r\nPlease contact your helpdesk for further assistance.";
                                break;
                            case EndUserElevationStatus.RequestFailed:
                                // The server-supplied message text goes only to the event log; the
                                // user sees a generic failure text.
                                this._eventLogger.Log("End user elevation request failed: " + message.message, EventLogEntryType.Error, (int)LoggerCodes.END_USER_ELEVATION_REQUEST_FAILED);

                                responseDialog.DialogTitle = "End user elevation request failed";
                                responseDialog.DialogMessage = "The request to elevate your access has failed. Please try again later.";
                                break;
                            case EndUserElevationStatus.Rejected:
                                responseDialog.DialogTitle = "Request Denied";
                                responseDialog.DialogMessage = "Your request to elevate has been denied.\r\nPlease contact your helpdesk for further assistance.";
                                responseDialog.IsBottomRight = true;
                                break;
                            case EndUserElevationStatus.Approved:
                                responseDialog.DialogTitle = "Request Approved";
                                // In this case the duration is read as whole minutes, which is how
                                // the user-facing text describes it.
                                int duration = message.duration;
                                responseDialog.DialogMessage = $"When you're ready, click \"Activate Admin Access.\" A countdown timer for {duration} minutes will appear on your computer.\r\n\r\nOnce the timer expires, your privileges will be revoked.\r\n\r\nIf you run out of time, you will need to submit a new request by performing the same action after the timer has expired.";
                                responseDialog.Link = message.link;
                                responseDialog.BtnOk.Visibility = System.Windows.Visibility.Hidden;
                                responseDialog.BtnActivate.Visibility = System.Windows.Visibility.Visible;
                                responseDialog.IsBottomRight = true;
                                break;
                            case EndUserElevationStatus.Started:
                                // In this case the duration is treated as seconds. For example,
                                // 240 seconds is 4 minutes, which is at most 5, so the warning
                                // title is set. With 600 seconds, no title or message is set here
                                // and only the duration and buttons change.
                                if (TimeSpan.FromSeconds(Convert.ToDouble(message.duration)) <= TimeSpan.FromMinutes(5))
                                {
                                    responseDialog.DialogTitle = "Your priviledges will expire soon";
                                    responseDialog.DialogMessage = "To avoid disruption, please complete your actions now. Once the timer expires, you will need to submit a new request to regain access.";
                                }
                                responseDialog.Duration = message.duration;
                                responseDialog.BtnOk.Visibility = System.Windows.Visibility.Hidden;
                                responseDialog.BtnFinishNow.Visibility = System.Windows.Visibility.Visible;
                                responseDialog.IsBottomRight = true;
                                break;
                            case EndUserElevationStatus.Expired:
                                responseDialog.DialogTitle = "The timer has expired";
                                responseDialog.DialogMessage = "To regain access, please submit a new request.";
                                // A zero duration is set here instead of a value from the message.
                                responseDialog.Duration = 0;
                                responseDialog.BtnOk.Visibility = System.Windows.Visibility.Hidden;
                                responseDialog.BtnRequestAdmin.Visibility = System.Windows.Visibility.Visible;
                                responseDialog.IsBottomRight = true;
                                break;
                        }

                        // Show is non-modal, so Invoke returns right away and the stored reference
                        // lets the next dialog close this one.
                        responseDialog.Show();
                        this._currentDialog = responseDialog;
                    });
                }
                else if (message.command == EndUserElevationCommands.SetConfigRequest)
                {
                    // The callback runs on the pipe task, not on the UI dispatcher.
                    this._updateConfigAction?.Invoke();
                    this._eventLogger.Log("End-User Elevation configruation updated", EventLogEntryType.Information, (int)LoggerCodes.ENDUSERELEVATION_CONFIG_UPDATE);
                }

                // Logged for every parsed command, including commands matching neither branch,
                // which are otherwise ignored.
                this._eventLogger.Log(string.Format("Received command: {0}", message.command), EventLogEntryType.Information, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_COMMAND);
            }
        }
    }
}
