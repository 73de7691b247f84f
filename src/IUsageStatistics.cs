using System;
using System.Collections.Generic;

namespace JalvoNia
{
    /// <summary>
    /// Public surface of the statistics recorder. Dispose releases the native handles.
    /// </summary>
    public interface IUsageStatistics : IDisposable
    {
        /// <summary>
        /// Record an event but sets the specified timestamp and uses unused historical space on diskt.
        /// </summary>
        /// <param name="eventTime">A DateTimeOffset specifying the event time. Will be converted to UTC time if it's not already there.</param>
        /// <param name="key">The event key.</param>
        /// <param name="arguments">An arbitrarily formatted data string containing the event data.</param>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        tstats_result_t RecordTimeEvent(DateTimeOffset eventTime, string key, string arguments);

        /// <summary>
        /// Record an event but sets the specified timestamp and uses unused historical space on diskt.
        /// </summary>
        /// <param name="eventTime">A DateTimeOffset specifying the event time. Will be converted to UTC time if it's not already there.</param>
        /// <param name="key">The event key.</param>
        /// <param name="arguments">An arbitrary number of objects of any type. The objects will be formatted as a comma-separated string.</param>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        tstats_result_t RecordTimeEvent(DateTimeOffset eventTime, string key, IEnumerable<object> arguments);

        /// <summary>
        /// Record an event
        /// </summary>
        /// <param name="key">The event key.</param>
        /// <param name="arguments">An arbitrarily formatted data string containing the event data.</param>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        tstats_result_t RecordEvent(string key, string arguments);

        /// <summary>
        /// Record an event
        /// </summary>
        /// <param name="key">The event key.</param>
        /// <param name="arguments">An arbitrary number of objects of any type. The objects will be formatted as a comma-separated string.</param>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        tstats_result_t RecordEvent(string key, IEnumerable<object> arguments);

        /// <summary>
        /// Upload unsent events to the server.
        /// </summary>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        tstats_result_t Upload();

        /// <summary>
        /// Switches statistics consent, sending the api key with the change. It is not scoped to
        /// one app instance.
        /// </summary>
        tstats_result_t SetAllowStatistics(bool allowStatistics, string apiKey);

        /// <summary>
        /// Reads the statistics consent setting. It is false when the setting cannot be read.
        /// </summary>
        bool GetAllowStatistics();

        /// <summary>
        /// Use if you do not known the tracker id. Set this to ties usage to a certain tracker. 
        /// The id is made unique for each user.
        /// calls should not be made every time a new instance is created.
        /// </summary>
        /// <param name="id">The tracker id string retrieved from the tracker info.</param>
        /// <returns></returns>
        tstats_result_t SetTrackerId(string id);

        /// <summary>
        /// Full path of the database file, built from the folder and the app name.
        /// </summary>
        string GetFullDbPath { get; }
    }
}
