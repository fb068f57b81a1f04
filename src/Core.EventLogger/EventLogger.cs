using System;
using System.Diagnostics;
using Core.EventLogger.Resources;

namespace Core.EventLogger
{
    /// <summary>
    /// Writes entries under the agent event source, creating that source on first use if it does
    /// not exist.
    /// </summary>
    public class EventLogger : IEventLogger
    {
        private bool _isInitialized;

        private readonly EventLog _eventLog = new EventLog();

        private Int32 maxMessageSize = 31839;

        public EventLogger()
        {
            InitializeLogger();
        }

        private void InitializeLogger()
        {
            string source = EventResources.AgentEventSource;

            if (_isInitialized)
                return;

            // The flag is set before the source checks, so a failure while creating the source
            // still leaves it set.
            _isInitialized = true;

            // Create the event source
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, EventResources.AgentEvent);

            // Register the event source
            _eventLog.Source = source;
        }

        public void Log(string message, EventLogEntryType entryType, Int32 id)
        {
            // Messages longer than maxMessageSize are cut to its first 31839 characters, the event
            // log's limit, so a 40000-character message is written as 31839; shorter ones pass unchanged.
            message = message.Length <= maxMessageSize ? message : message.Substring(0, maxMessageSize);
            _eventLog.WriteEntry(message, entryType, id);
        }
    }
}
