/*
 * Runs BugUploader against a local Python stub endpoint that files each accepted report as
 * report_N under a store folder, holding the attachment and a fields.json. One test drives the
 * auto-submit path: a stub service answers token and description requests over the IPC connector
 * while LogGatherer builds the zip, and the upload is then checked field by field. The other tests
 * cover extra fields, a rejected token, and a missing zip that must send nothing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using LGLite.IPC;

namespace LGLite.Tests
{
    public class UploadTests
    {
        private static Stub StartEndpoint(string store, params string[] arguments)
        {
            // The stub listens on the port named by the configured GraphEndpoint address.
            var port = new Uri(ConfigurationManager.AppSettings["GraphEndpoint"]).Port.ToString();
            return Fixture.StartStub("bug_endpoint.py", new[] { "--port", port, "--store", store }.Concat(arguments).ToArray());
        }

        [Fact]
        public void AutoSubmitUploadsTheZipWithTheTokenAndDescriptionFromTheService()
        {
            Fixture.Reset();
            Fixture.WriteFile("Oculus/Service_upload.txt", "uploaded\n", 1);
            // A fresh store folder per test keeps the report_1 numbering free of earlier reports.
            var store = Path.Combine(Fixture.Root, "reports-" + Guid.NewGuid());
            using (StartEndpoint(store))
            using (Fixture.StartService("--token", "token-5678", "--description", "Tracking froze"))
            {
                // Joined as Program.Main and StartBackgroundMode join them.
                var flags = Flags.Parse(new[] { "--autoSubmit", "--flytrapCategory", "42" });
                var token = new Reply();
                var description = new Reply();
                var conn = new LogGathererIPCConnector();
                try
                {
                    // Both requests go out before Run, so the replies can come in while the zip is
                    // built; they are checked only after Run returns.
                    conn.RequestToken(token.Callback);
                    conn.RequestDescription(description.Callback);
                    var zip = new LogGatherer(flags).Run();
                    Assert.True(token.Arrives());
                    Assert.True(description.Arrives());

                    BugUploader.UploadBugReport(zip, description.Value, token.Value, flags.FlytrapCategory, null);

                    var report = Path.Combine(store, "report_1");
                    // The attachment is stored byte for byte under the zip's own file name.
                    Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(report, Path.GetFileName(zip))));
                    var fields = JObject.Parse(File.ReadAllText(Path.Combine(report, "fields.json")));
                    Assert.Equal("Tracking froze", (string) fields["description"]);
                    Assert.Equal("42", (string) fields["category_id"]);
                    Assert.Equal("token-5678", (string) fields["access_token"]);
                    // attachment_file_names holds a JSON array encoded as a string, so its string
                    // value is parsed again.
                    Assert.Equal(new JArray(Path.GetFileName(zip)), JArray.Parse((string) fields["attachment_file_names"]));
                }
                finally
                {
                    // Destroy sits in finally so the connector is released even when an assertion
                    // fails.
                    conn.Destroy();
                }
            }
        }

        [Fact]
        public void ExtraFieldsGoUnderTheirNamesAndARejectedUploadThrows()
        {
            var zip = Path.Combine(Fixture.Root, "extra.zip");
            File.WriteAllText(zip, "zip");
            var store = Path.Combine(Fixture.Root, "reports-" + Guid.NewGuid());
            // The stub is told that token-good is accepted, so the later upload with token-expired
            // is rejected.
            using (StartEndpoint(store, "--token", "token-good"))
            {
                BugUploader.UploadBugReport(zip, "d", "token-good", "42", new Dictionary<string, string> { { "build", "1.16.0.0" } });
                var fields = JObject.Parse(File.ReadAllText(Path.Combine(store, "report_1", "fields.json")));
                Assert.Equal("1.16.0.0", (string) fields["build"]);

                Assert.Throws<BugUploader.UploaderException>(() => BugUploader.UploadBugReport(zip, "d", "token-expired", "42", null));
                // The rejected upload leaves only the first report's folder behind.
                Assert.Single(Directory.GetDirectories(store));
            }
        }

        [Fact]
        public void AMissingZipThrowsAndSendsNothing()
        {
            var store = Path.Combine(Fixture.Root, "reports-" + Guid.NewGuid());
            using (var endpoint = StartEndpoint(store))
            {
                // The zip does not exist, so the upload must fail before anything is sent.
                Assert.Throws<BugUploader.UploaderException>(() =>
                    BugUploader.UploadBugReport(Path.Combine(Fixture.Root, "no-such.zip"), "d", "t", "42", null));

                // An empty result from Stop, together with the empty store, shows that the
                // endpoint received nothing.
                Assert.Equal("", endpoint.Stop());
                Assert.Empty(Directory.GetFileSystemEntries(store));
            }
        }
    }
}
