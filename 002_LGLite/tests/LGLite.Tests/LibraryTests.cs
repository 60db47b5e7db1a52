/*
 * Checks that a chunked manifest's FileHashes keeps the base package's hash when a DLC lists the
 * same file, and that ToUnixTime counts from the UTC epoch whatever the process time zone is.
 */
using System;
using System.Collections.Generic;
using Daybreak.Library.Models;
using Daybreak.Util;
using Newtonsoft.Json;
using Xunit;

namespace LGLite.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void AFileThatADlcAlsoListsKeepsTheBaseHash()
        {
            // The hash slot is filled with Replace rather than string.Format, because Format would
            // read the JSON braces as format items.
            const string file = "{\"sha256\": \"{0}\", \"size\": 1, \"segmentSize\": 1, \"segments\": []}";
            var manifest = JsonConvert.DeserializeObject<ChunkedManifest>(
                "{\"packageType\": \"APP\", \"canonicalName\": \"app\", \"files\": {\"app.exe\": " + file.Replace("{0}", "aa") + "}," +
                " \"dlcs\": {\"dlc\": {\"packageType\": \"DLC\", \"canonicalName\": \"dlc\", \"parentCanonicalName\": \"app\"," +
                " \"files\": {\"app.exe\": " + file.Replace("{0}", "bb") + ", \"dlc.pak\": " + file.Replace("{0}", "cc") + "}}}}");

            // app.exe is listed by the base as "aa" and by the DLC as "bb", so "aa" shows the base
            // entry wins; dlc.pak is only in the DLC, so its "cc" is added.
            Assert.Equal(new Dictionary<string, string> { { "app.exe", "aa" }, { "dlc.pak", "cc" } }, manifest.FileHashes);
        }

        [Fact]
        public void UnixTimeCountsFromTheUtcEpochInAnyTimeZone()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Clearing the cache lets the changed TZ be picked up as the local zone.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // One day after the epoch is 86400 seconds; Tokyo is UTC+9, so counting from local
                // time would give a different number.
                Assert.Equal("86400", new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToUnixTime());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
