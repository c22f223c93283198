/*
 * Writes messages to the Windows event log under the service name as source, with one event ID
 * fixed per level at construction. Info, Warn and Error each pass their level to Write, which
 * looks up the matching ID.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace Elysium.CalriRa
{
    public class EventLogger
    {
        private readonly string serviceName;
        private readonly Dictionary<EventLogEntryType, int> eventIdDictionary;

        public EventLogger(string serviceName, int infoId, int warnId, int errorId)
        {
            this.serviceName = serviceName;
            this.eventIdDictionary = new Dictionary<EventLogEntryType, int>
            {
                { EventLogEntryType.Information, infoId },
                { EventLogEntryType.Warning, warnId },
                { EventLogEntryType.Error, errorId },
            };
        }

        public void Info(string eventData)
        {
            Write(eventData, EventLogEntryType.Information);
        }

        public void Warn(string eventData)
        {
            Write(eventData, EventLogEntryType.Warning);
        }

        public void Error(string eventData)
        {
            Write(eventData, EventLogEntryType.Error);
        }

        private void Write(string eventData, EventLogEntryType eventLevel)
        {
            // The lookup cannot miss, since Write is private and only called with the three levels
            // added in the constructor.
            EventLog.WriteEntry(serviceName, eventData, eventLevel, eventIdDictionary[eventLevel]);
        }
    }
}
