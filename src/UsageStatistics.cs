using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JalvoNia
{
    /// <summary>
    /// Wraps one native api handle and one context for a single app, and records startup facts when
    /// constructed.
    /// </summary>
    public class UsageStatistics : IUsageStatistics
    {
        private readonly IntPtr _context;
        private readonly IntPtr _api;
        /// <summary>
        /// Stored in a field so the log delegate it holds is not collected while native code keeps
        /// the callback.
        /// </summary>
        private readonly tstats_custom_log_t _log;
        /// <summary>
        /// Starts at 0, so the first nonzero display count is always recorded.
        /// </summary>
        private int _lastDisplaysCount;
        private readonly string _fullDbPath;
        private readonly ILogger _logger;
        private bool _disposed;

        public UsageStatistics(string appName, string appVersion, bool encrypted = true, string databasePath = "")
                : this (appName, appVersion, new BasicLogger(), encrypted, databasePath)
        {
            
        }

        /// <summary>
        /// Any exception here is logged and rethrown, so construction fails instead of leaving an
        /// object whose later calls pass zero handles to native code.
        /// </summary>
        public UsageStatistics(string appName, string appVersion, ILogger logger, bool encrypted = true, string databasePath = "")
        {
            try
            {
                this._log = new tstats_custom_log_t();
#pragma warning disable 618
                // Assigned before api_create, so native logging during creation already reaches
                // OnLog.
                this._log.log_func = this.OnLog;
#pragma warning restore 618

                this._logger = logger;

                tstats_config_t config;

                // Start from the native defaults and override only encryption and path. This keeps
                // the other limits and the server URL at their defaults.
                Interop.tstats_config_get_default(out config);
                config.database_encrypted = encrypted;

                if (String.IsNullOrEmpty(databasePath))
                {
                    databasePath = UsageStatisticsUtils.GetTobiiUserProfilePath();
                }


                // "My App" becomes "my_app.sqlite.db". A dot in the app name stays, so "My.App"
                // becomes "my.app.sqlite.db".
                var dbName = appName.ToLowerInvariant().Replace(' ', '_') + ".sqlite.db";
                _fullDbPath = Path.Combine(databasePath, dbName);
                this._logger.LogDebug("Statistics db path:" + _fullDbPath);

                config.database_path = _fullDbPath;

                // The result codes from api_create and context_create are only logged.
                // Construction continues even if they fail.
                var result = Interop.tstats_api_create(out this._api, ref this._log, ref config);
                this._logger.LogDebug($"api_create result:{result}");

                result = Interop.tstats_context_create(out this._context, this._api, appName, appVersion);
                this._logger.LogDebug($"context_create result:{result}");

                // Recording and upload are switched on for every new instance. Callers must
                // reapply their own preference afterwards.
                this.AllowRecord = true;
                this.AllowUpload = true;

                // These run after AllowRecord, so the startup events are recorded.
                RecordStatisticsLibraryVersion();
                RecordOsVersion();
                RecordDisplaysCount();
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    SystemEvents.DisplaySettingsChanged += this.SystemEventsOnDisplaySettingsChanged;
                }
            }
            catch(Exception e)
            {
                this._logger.LogError("Error:" + e.Message);
                throw;
            }
        }

        private void SystemEventsOnDisplaySettingsChanged(object sender, EventArgs eventArgs)
        {
            RecordDisplaysCount();
        }

        /// <summary>
        /// Record an event but sets the specified timestamp and uses unused historical space on diskt.
        /// </summary>
        /// <param name="eventTime">A DateTimeOffset specifying the event time. Will be converted to UTC time if it's not already there.</param>
        /// <param name="key">The event key.</param>
        /// <param name="arguments">An arbitrarily formatted data string containing the event data.</param>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        public tstats_result_t RecordTimeEvent(DateTimeOffset eventTime, string key, string arguments)
        {
            // Converting to Unix milliseconds makes the offset irrelevant, because the instant is
            // what gets stored.
            var result = Interop.tstats_record_with_specified_time(this._context, eventTime.ToUnixTimeMilliseconds(), key, arguments);
            this._logger.LogDebug($"record with specified time result:{result}");
            return result;
        }

        /// <summary>
        /// Record an event
        /// </summary>
        /// <param name="key">The event key.</param>
        /// <param name="arguments">An arbitrarily formatted data string containing the event data.</param>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        public tstats_result_t RecordEvent(string key, string arguments)
        {
            var result = Interop.tstats_record(this._context, key, arguments);
            this._logger.LogDebug($"record result:{result}");
            return result;
        }

        /// <summary>
        /// Record an event but sets the specified timestamp and uses unused historical space on diskt.
        /// </summary>
        /// <param name="eventTime">A DateTimeOffset specifying the event time. Will be converted to UTC time if it's not already there.</param>
        /// <param name="key">The event key.</param>
        /// <param name="arguments">An arbitrary number of objects of any type. The objects will be formatted as a comma-separated string.</param>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        public tstats_result_t RecordTimeEvent(DateTimeOffset eventTime, string key, IEnumerable<object> arguments)
        {
            var keyValueString = UsageStatisticsUtils.ProduceKeyValueString(arguments);
            return this.RecordTimeEvent(eventTime, key, keyValueString);
        }

        /// <summary>
        /// Record an event
        /// </summary>
        /// <param name="key">The event key.</param>
        /// <param name="arguments">An arbitrary number of objects of any type. The objects will be formatted as a comma-separated string.</param>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        public tstats_result_t RecordEvent(string key, IEnumerable<object> arguments)
        {
            var keyValueString = UsageStatisticsUtils.ProduceKeyValueString(arguments);
            return this.RecordEvent(key, keyValueString);
        }

        /// <summary>
        /// Upload unsent events to the server.
        /// </summary>
        /// <returns>Returns <see cref="tstats_result_t.OK">tstats_result_t.OK</see> if the operation succeeded.</returns>
        public tstats_result_t Upload()
        {
            var result = Interop.tstats_upload(this._context);
            this._logger.LogDebug($"upload result:{result}");
            return result;
        }

        /// <summary>
        /// If record is not allowed, it will not store the events in permanent memory.
        /// Record events are always stored in memory even if you disallow recording.
        /// </summary>
        public bool AllowRecord
        {
            set
            {
                Interop.tstats_set_allow_record(this._context, value);
            }
        }

        /// <summary>
        /// If upload is not allowed, it will not upload any events to the server (even if explicitly asked to do so).
        /// </summary>
        public bool AllowUpload
        {
            set
            {
                Interop.tstats_set_allow_upload(this._context, value);
            }
        }

        /// <summary>
        /// Forwards to a native call that takes no context.
        /// </summary>
        public tstats_result_t SetAllowStatistics(bool allowStatistics, string apiKey)
        {
            var result = Interop.tstats_set_allow_statistics(allowStatistics, apiKey);
            this._logger.LogDebug($"set_allow_statistics result:{result}");
            return result;
        }

        public bool GetAllowStatistics()
        {
            // Returns false if the native call leaves the value unset. The result code is ignored.
            bool statisticsAllowed = false;
            Interop.tstats_get_allow_statistics(out statisticsAllowed);
            return statisticsAllowed;
        }

        /// <summary>
        /// Use if you do not known the tracker id. Set this to ties usage to a certain tracker. 
        /// The id is made unique for each user.
        /// calls should not be made every time a new instance is created.
        /// </summary>
        /// <param name="id">The tracker id string retrieved from the tracker info.</param>
        /// <returns></returns>
        public tstats_result_t SetTrackerId(string id)
        {
            // A null id throws NullReferenceException here, before native code is reached.
            var result = Interop.tstats_set_tracker_id(this._context, id, id.Length);
            this._logger.LogDebug($"set_tracker_id result:{result}");
            return result;
        }

        #region IDisposable Support

        /// <summary>
        /// Cleans up unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleans up unmanaged resources.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path never frees the handles, so they are released only through
            // Dispose, and only the first time.
            if (!disposing || this._disposed)
                return;
            this._disposed = true;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                SystemEvents.DisplaySettingsChanged -= this.SystemEventsOnDisplaySettingsChanged;
            }

            // The context goes before the api because the context was created from it.
            Interop.tstats_context_destroy(this._context);
            Interop.tstats_api_destroy(this._api);
        }
        #endregion

        /// <summary>
        /// Invoked from native code. Every message is also written to the console, so a BasicLogger
        /// shows each line twice.
        /// </summary>
        private void OnLog(IntPtr logContext, tstats_log_level_t level, string text)
        {
            Console.WriteLine(text);

            switch (level)
            {
                case tstats_log_level_t.INFO:
                    this._logger.LogInfo(text);
                    break;
                case tstats_log_level_t.WARN:
                    this._logger.LogWarning(text);
                    break;
                case tstats_log_level_t.ERROR:
                    this._logger.LogError(text);
                    break;
                case tstats_log_level_t.DEBUG:
                    this._logger.LogDebug(text);
                    break;
                // TRACE has no matching logger level, so it is logged as info.
                case tstats_log_level_t.TRACE:
                    this._logger.LogInfo(text);
                    break;
                default:
                    this._logger.LogInfo(text);
                    break;
            }
        }

        private void RecordStatisticsLibraryVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            this.RecordEvent("statistics.version", version.ToString());
        }

        private void RecordOsVersion()
        {
            this.RecordEvent("common.machine.osversion", RuntimeInformation.OSDescription);
        }

        /// <summary>
        /// Windows only. The event is recorded only when the count differs from the last recorded
        /// value.
        /// </summary>
        private void RecordDisplaysCount()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            var displaysCount = Interop.platform_get_display_count();
            if (this._lastDisplaysCount == displaysCount)
            {
                return;
            }

            this.RecordEvent("common.displays.count", displaysCount.ToString());
            this._lastDisplaysCount = displaysCount;
        }

        public string GetFullDbPath => _fullDbPath;
    }
}
