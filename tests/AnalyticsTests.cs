/*
 * Runs Analytics through IInterface in a temporary folder. An enabled session's four calls must
 * produce four tab-separated lines in call order, each starting with a UTC timestamp that parses
 * back. A disabled session in the same folder must leave it empty.
 */
namespace SplashLibrary.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using ToolsManagement;
    using Xunit;

    public class AnalyticsTests
    {
        [Fact]
        public void EnabledSessionWritesItsRecordsInOrderAndDisabledWritesNothing()
        {
            // A new GUID name on each run keeps lines from earlier or parallel runs out of the
            // record count.
            string folder = Path.Combine(Path.GetTempPath(), "SplashLibrary.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                IInterface analytics = new Analytics();
                analytics.initAnalytics(folder);
                analytics.setupAnalytics(true, "App", "2.1", "--fast", "Ann", "extra");
                analytics.writeAnalyticsWithFunction("Open", "file", "a", "b", "c");
                analytics.writeAnalyticsWithFunction("Save");
                analytics.analyticsFinished();

                string[][] records = File.ReadAllLines(Path.Combine(folder, "analytics.log")).Select(line => line.Split('\t')).ToArray();
                // RoundtripKind keeps the trailing Z written by the "o" format, so Kind comes back
                // as Utc instead of being converted to local time.
                Assert.All(records, record => Assert.Equal(DateTimeKind.Utc, DateTime.Parse(record[0], null, System.Globalization.DateTimeStyles.RoundtripKind).Kind));
                Assert.Equal(new[] { "session", "App", "2.1", "--fast", "Ann", "extra" }, records[0].Skip(1));
                Assert.Equal(new[] { "function", "Open", "file", "a", "b", "c" }, records[1].Skip(1));
                // Save passes only the function name, so its four defaulted empty strings still
                // appear as empty tab-separated fields, giving six fields after the timestamp.
                Assert.Equal(new[] { "function", "Save", "", "", "", "" }, records[2].Skip(1));
                Assert.Equal(new[] { "finished" }, records[3].Skip(1));
                Assert.Equal(4, records.Length);

                // The enabled log is deleted first, and the disabled instance is given the same
                // folder, so an empty folder at the end proves the disabled instance created no
                // file.
                File.Delete(Path.Combine(folder, "analytics.log"));
                IInterface disabled = new Analytics();
                disabled.initAnalytics(folder);
                disabled.setupAnalytics(false, "App", "2.1");
                disabled.writeAnalyticsWithFunction("Open");
                disabled.analyticsFinished();
                Assert.Empty(Directory.GetFiles(folder));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
