/*
 * Holds one local log event and renders it as a single comma-separated text line.
 */
using System;

namespace JalroLor.Logging
{
    public class LocalLogEntry
    {
        public string EventType { get; set; }
        public string Description { get; set; }
        public DateTime Timestamp { get; set; }

        public LocalLogEntry(string eventType, string description, DateTime timestamp)
        {
            EventType = eventType;
            Description = description;
            Timestamp = timestamp;
        }

        public string Format()
        {
            // Null fields render as empty text, and every line ends with the literal End marker.
            return $"{Timestamp:dd.MM.yyyy HH:mm:ss.fff}, {(EventType ?? "")}, {Description ?? ""}, End";
        }
    }
}
