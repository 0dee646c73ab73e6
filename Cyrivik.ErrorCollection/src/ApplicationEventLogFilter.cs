/*
 * Reads every Application log event with ID 1000 or 1026 and keeps those created since local
 * midnight seven days ago whose first property text contains one of the given strings. Matches for
 * each string are appended in turn, so an event containing two of the strings appears twice. Any
 * exception while reading or filtering is logged and turned into an empty list. The single-string
 * overload wraps its argument in an array and calls the array version.
 */
namespace Cyrivik.ErrorCollection
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Eventing.Reader;
    using System.Linq;

    using NLog;

    /// <summary>
    /// Filters the application event logs
    /// </summary>
    public class ApplicationEventLogFilter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Filters the application event log
        /// </summary>
        /// <param name="software">The software being filtered for</param>
        public List<EventRecord> Filter(string[] software)
        {
            // A failure anywhere, including opening the log, gives an empty list rather than a
            // partial one.
            try
            {
                Logger.Info("Filtering events.");

                // The XPath query selects only event IDs 1000 and 1026 from the Application log.
                var query = new EventLogQuery(
                    "Application",
                    PathType.LogName,
                    "*[System/EventID=1000] or *[System/EventID=1026]");

                var reader = new EventLogReader(query);
                var eventList = new List<EventRecord>();
                // ReadEvent returns null once the reader is exhausted, so the loop buffers every
                // matching event, of any age, before filtering.
                var eventRecord = reader.ReadEvent();

                while (eventRecord != null)
                {
                    eventList.Add(eventRecord);
                    eventRecord = reader.ReadEvent();
                }

                var filteredEvents = new List<EventRecord>();

                // A null array gives an empty list, not every event.
                if (software != null)
                {
                    foreach (var s in software)
                    {
                        Logger.Info("Looking for 1026 events in last 7 days for " + s);

                        // The cutoff is DateTime.Today minus 7 days, so a run on Wednesday at
                        // 15:00 keeps events from the previous Wednesday at 00:00 onward. An event
                        // with a null TimeCreated fails the comparison and is dropped. The same
                        // happens to an event with no properties. Matching is a case-sensitive
                        // substring test on the first property only.
                        filteredEvents.AddRange(
                            eventList.
                            Where(
                                d =>
                                    d.TimeCreated > DateTime.Today.AddDays(-7)).
                            Where(
                                p =>
                                    p.Properties.FirstOrDefault()?.Value?.ToString()?.Contains(s) == true)
                                    );
                    }
                }

                return filteredEvents;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new List<EventRecord>();
            }
        }

        /// <summary>
        /// Filters the application event log
        /// </summary>
        /// <param name="softwareItem">The software being filtered for</param>
        public List<EventRecord> Filter(string softwareItem)
        {
            // A null item still becomes a one-element array, so the null check in the array
            // overload does not apply to it.
            return this.Filter(new[] { softwareItem });
        }
    }
}
