/*
 * Declares one call that writes a message with an entry type and numeric id.
 */
using System.Diagnostics;

namespace Core.EventLogger
{
    public interface IEventLogger
    {
        void Log(string message, EventLogEntryType entryType, System.Int32 id);
    }
}
