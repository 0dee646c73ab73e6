// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader in System.Core), which Mono lacks:
// compiled into Cyrivik.ErrorCollection only when built off Windows; there is no event log to read, as on .NET for Linux.
using System;
using System.Collections.Generic;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            throw new PlatformNotSupportedException("The Windows event log is not available on this platform.");
        }
    }

    public class EventLogReader
    {
        public EventLogReader(EventLogQuery eventQuery) { }

        public EventRecord ReadEvent() => null;
    }

    public abstract class EventRecord
    {
        public abstract DateTime? TimeCreated { get; }

        public abstract IList<EventProperty> Properties { get; }

        public abstract string FormatDescription();
    }

    public abstract class EventProperty
    {
        public abstract object Value { get; }
    }
}
