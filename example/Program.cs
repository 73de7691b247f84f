/*
 * Records a few events in a usage database and prints the result of each UsageStatistics call,
 * plus the database path. The database goes in the folder named by the first argument, or in the
 * current directory when no argument is given. Statistics consent is set with an API key before
 * Upload, which refuses to upload without consent. The using block disposes the statistics object
 * after the upload.
 */
using System;
using JalvoNia;

namespace JalvoNia.Example
{
    /// <summary>
    /// Records a few events for an app in the folder given as the first argument and uploads them.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
            using (var statistics = new UsageStatistics("Example App", "1.0.0", false, folder))
            {
                Console.WriteLine("Database: " + statistics.GetFullDbPath);
                Console.WriteLine("record text: " + statistics.RecordEvent("example.text", "hello"));
                Console.WriteLine("record objects: " + statistics.RecordEvent("example.objects", new object[] { 42, 2.71828m, null, "text" }));
                // The event gets this fixed instant instead of the current time, stored in Unix
                // milliseconds as the tests show.
                Console.WriteLine("record at time: " + statistics.RecordTimeEvent(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), "example.time", "then"));
                Console.WriteLine("tracker id: " + statistics.SetTrackerId("example-tracker"));
                // This must come before Upload, which fails with OPERATION_FAILED while consent is
                // not given.
                Console.WriteLine("consent: " + statistics.SetAllowStatistics(true, "example-api-key"));
                Console.WriteLine("upload: " + statistics.Upload());
            }
        }
    }
}
