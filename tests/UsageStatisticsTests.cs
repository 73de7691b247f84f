/*
 * Runs UsageStatistics against a real database file and checks the outcome by querying that file
 * with the sqlite3 command-line tool. Every test builds its instance through Create, which puts
 * the database in a per-test temporary folder and routes all log lines into one CapturingLogger.
 * Assertions then look for exact level and message pairs in that logger. sqlite3 prints columns
 * joined by "|" and rows joined by newlines, so expected strings are written in that shape.
 * Dispose removes the folder after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace JalvoNia.Tests
{
    /// <summary>
    /// Goes through UsageStatistics with the native stand-in from stubs/. Consent is one setting for
    /// the whole process, so these tests stay in one class, which xunit never runs in parallel.
    /// </summary>
    public class UsageStatisticsTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own folder and
        /// database.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "jalvonia-tests", Guid.NewGuid().ToString("N"));
        private readonly CapturingLogger _logger = new CapturingLogger();

        public void Dispose()
        {
            if (Directory.Exists(this._folder))
            {
                Directory.Delete(this._folder, true);
            }
        }

        [Fact]
        public void CreateOpensTheDatabaseNamedAfterTheAppAndRecordsStartupFacts()
        {
            using (var statistics = this.Create())
            {
                Assert.Equal(Path.Combine(this._folder, "my_app.sqlite.db"), statistics.GetFullDbPath);
                Assert.Contains(("INFO", $"Database opened: {statistics.GetFullDbPath} (not encrypted)"), this._logger.Lines);
                // Opening the database records two startup events, the OS version and the
                // statistics version, before any call by the app.
                Assert.Equal("common.machine.osversion\nstatistics.version", Query(statistics, "SELECT key FROM events ORDER BY key"));
                // The using block disposes it once more.
                statistics.Dispose();
            }
            // A null app name makes the constructor throw NullReferenceException.
            Assert.Throws<NullReferenceException>(() => new UsageStatistics(null, "1.2.3", this._logger, false, this._folder));
        }

        [Fact]
        public void RecordStoresTextAndFormattedObjectsWithTheApp()
        {
            using (var statistics = this.Create())
            {
                // Taken before recording so the stored time, in Unix milliseconds, must fall
                // between this value and the time read after the query.
                var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Assert.Equal(tstats_result_t.OK, statistics.RecordEvent("text.event", "some text"));
                Assert.Equal(tstats_result_t.OK, statistics.RecordEvent("objects.event", new object[] { 7, 2.71828m, null }));
                // An empty key is refused, and no row is written for it.
                Assert.Equal(tstats_result_t.INVALID_PARAMETER, statistics.RecordEvent("", "no key"));

                // The object array is formatted by UsageStatisticsUtils: 7 stays 7, 2.71828m
                // becomes 2.718 and null becomes "null", all joined with commas. Each row also
                // carries the app name and version given to the constructor. LIKE '%.event' leaves
                // out the two startup events.
                Assert.Equal("some text|My App|1.2.3\n7,2.718,null|My App|1.2.3",
                    Query(statistics, "SELECT arguments, app_name, app_version FROM events WHERE key LIKE '%.event' ORDER BY id"));
                var time = long.Parse(Query(statistics, "SELECT time FROM events WHERE key = 'text.event'"));
                Assert.InRange(time, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
        }

        [Fact]
        public void RecordTimeEventStoresTheGivenInstant()
        {
            using (var statistics = this.Create())
            {
                // 05:06:07.890 at +02:00 is 03:06:07.890 UTC on 2026-03-04, which is 1772593567890
                // milliseconds since the Unix epoch.
                var eventTime = new DateTimeOffset(2026, 3, 4, 5, 6, 7, 890, TimeSpan.FromHours(2));
                Assert.Equal(tstats_result_t.OK, statistics.RecordTimeEvent(eventTime, "timed.event", new object[] { 1.5 }));
                Assert.Equal("1772593567890|1.5", Query(statistics, "SELECT time, arguments FROM events WHERE key = 'timed.event'"));
            }
        }

        [Fact]
        public void UploadNeedsAllowedUploadAndConsent()
        {
            using (var statistics = this.Create())
            {
                // Consent is checked first. With consent off, that warning is logged even though
                // AllowUpload is still at its default.
                statistics.SetAllowStatistics(false, "api-key");
                Assert.Equal(tstats_result_t.OPERATION_FAILED, statistics.Upload());
                Assert.Contains(("WARN", "Nothing uploaded: statistics consent is not given"), this._logger.Lines);

                statistics.SetAllowStatistics(true, "api-key");
                statistics.AllowUpload = false;
                Assert.Equal(tstats_result_t.OPERATION_FAILED, statistics.Upload());
                Assert.Contains(("WARN", "Nothing uploaded: upload is not allowed"), this._logger.Lines);
                // Both refused uploads leave every row unmarked.
                Assert.Equal("0", Query(statistics, "SELECT count(*) FROM events WHERE uploaded = 1"));

                statistics.AllowUpload = true;
                Assert.Equal(tstats_result_t.OK, statistics.Upload());
                // The two uploaded events are the startup events. After a successful upload, every
                // row has uploaded = 1.
                Assert.Contains(("INFO", "Uploaded 2 events to default"), this._logger.Lines);
                Assert.Equal("0", Query(statistics, "SELECT count(*) FROM events WHERE uploaded = 0"));
            }
        }

        [Fact]
        public void RecordingOffKeepsEventsInMemoryOnly()
        {
            using (var statistics = this.Create())
            {
                // With recording off, RecordEvent still returns OK but writes no row.
                statistics.AllowRecord = false;
                Assert.Equal(tstats_result_t.OK, statistics.RecordEvent("held.event", "in memory"));
                Assert.Equal("0", Query(statistics, "SELECT count(*) FROM events WHERE key = 'held.event'"));

                statistics.SetAllowStatistics(true, "api-key");
                Assert.Equal(tstats_result_t.OK, statistics.Upload());
                // Three events are uploaded: the two startup rows plus the one held in memory.
                // Events held this way still reach the upload.
                Assert.Contains(("INFO", "Uploaded 3 events to default"), this._logger.Lines);
            }
        }

        [Fact]
        public void ConsentChangesOnlyWithAnApiKey()
        {
            using (var statistics = this.Create())
            {
                Assert.Equal(tstats_result_t.OK, statistics.SetAllowStatistics(true, "api-key"));
                Assert.True(statistics.GetAllowStatistics());
                Assert.Equal(tstats_result_t.OK, statistics.SetAllowStatistics(false, "api-key"));
                Assert.False(statistics.GetAllowStatistics());
                // An empty API key is refused, and the consent set earlier (false) stays
                // unchanged.
                Assert.Equal(tstats_result_t.INVALID_PARAMETER, statistics.SetAllowStatistics(true, ""));
                Assert.False(statistics.GetAllowStatistics());
            }
        }

        [Fact]
        public void TrackerIdGoesWithTheEventsRecordedAfterIt()
        {
            using (var statistics = this.Create())
            {
                statistics.RecordEvent("before.event", "");
                // The tracker id is stored only on events recorded after this call, so
                // before.event keeps an empty tracker_id. The non-ASCII "é" comes back unchanged.
                Assert.Equal(tstats_result_t.OK, statistics.SetTrackerId("tracker-é1"));
                statistics.RecordEvent("after.event", "");
                Assert.Equal(tstats_result_t.INVALID_PARAMETER, statistics.SetTrackerId(""));

                Assert.Equal("before.event|\nafter.event|tracker-é1",
                    Query(statistics, "SELECT key, tracker_id FROM events WHERE key LIKE '%.event' ORDER BY id"));
            }
        }

        [Fact]
        public void NativeLogLinesReachTheLoggerAtTheirLevelAndEncryptionHidesTheFile()
        {
            string path;
            using (var statistics = this.Create(true))
            {
                path = statistics.GetFullDbPath;
                Assert.Contains(("INFO", $"Database opened: {path} (encrypted)"), this._logger.Lines);
                Assert.Contains(("DEBUG", "Recorded common.machine.osversion: " + RuntimeInformation.OSDescription), this._logger.Lines);
            }
            // Once the database is closed, sqlite3 cannot read the encrypted file and prints this
            // error instead of a count.
            Assert.Contains("file is not a database", Query(path, "SELECT count(*) FROM events"));

            // Opening the encrypted file without encryption does not throw; the failure shows up
            // only as an ERROR log line.
            using (var statistics = this.Create(false))
            {
                Assert.Contains(this._logger.Lines, line => line.Level == "ERROR" && line.Message.StartsWith($"Can't open database {path}:"));
                // The failed api leaves zero handles, which the native side refuses.
                Assert.Equal(tstats_result_t.INVALID_PARAMETER, statistics.RecordEvent("after.failure", "x"));
            }

            using (var statistics = this.Create(true))
            {
                // The logger is shared by all three instances, so the second successful encrypted
                // open makes a second identical line.
                Assert.Equal(2, this._logger.Lines.Count(line => line == ("INFO", $"Database opened: {path} (encrypted)")));
            }
        }

        /// <summary>
        /// All instances share the same app name, version, folder and logger, so a later instance
        /// reopens the file that an earlier one wrote.
        /// </summary>
        private UsageStatistics Create(bool encrypted = false)
        {
            return new UsageStatistics("My App", "1.2.3", this._logger, encrypted, this._folder);
        }

        private static string Query(UsageStatistics statistics, string sql)
        {
            return Query(statistics.GetFullDbPath, sql);
        }

        /// <summary>
        /// Runs sqlite3 on the database file and returns what it prints, errors included.
        /// </summary>
        private static string Query(string database, string sql)
        {
            // Needs sqlite3 on the PATH. Standard error is redirected as well, so error text such
            // as "file is not a database" is returned like normal output.
            var startInfo = new ProcessStartInfo("sqlite3") { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(database);
            startInfo.ArgumentList.Add(sql);
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Trim drops the trailing newline that sqlite3 prints after the last row.
                return output.Trim();
            }
        }

        /// <summary>
        /// Keeps each message with a short level tag and ignores any exception passed in, so tests
        /// can assert on exact pairs.
        /// </summary>
        private class CapturingLogger : ILogger
        {
            public List<(string Level, string Message)> Lines { get; } = new List<(string Level, string Message)>();

            public void LogDebug(string message, Exception e = null)
            {
                this.Lines.Add(("DEBUG", message));
            }

            public void LogInfo(string message, Exception e = null)
            {
                this.Lines.Add(("INFO", message));
            }

            public void LogWarning(string message, Exception e = null)
            {
                this.Lines.Add(("WARN", message));
            }

            public void LogError(string message, Exception e = null)
            {
                this.Lines.Add(("ERROR", message));
            }
        }
    }
}
