/*
 * Sends a bug report archive to a configurable HTTP endpoint as one multipart form POST.
 * UploadBugReport checks that the file exists and logs the attempt. It then streams the file as a
 * zip part, alongside text fields for the description, category, access token, any caller-supplied
 * extra fields, a seconds-based session id and a JSON list of attachment names. The call blocks
 * until the response body is read, logs the status and body, and throws UploaderException when the
 * file is missing or the server answers with a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Daybreak.Core;

namespace LGLite
{
    public static class BugUploader {
        /// <summary>
        /// Raised for the two failures this class detects itself: a missing input file and a
        /// rejected upload; network errors surface as the AggregateException thrown by waiting on
        /// the HTTP task.
        /// </summary>
        public class UploaderException : Exception {
            public UploaderException(string message) : base(message) {}
        }

        /// <summary>
        /// Read once when the class is first used; the AppSettings key, when present, overrides the
        /// built-in default address.
        /// </summary>
        private static string GraphEndpoint = ConfigurationManager.AppSettings["GraphEndpoint"] ?? "https://graph.oculus.com/report_bug";

        public static void UploadBugReport(string filePath, 
                        string description, 
                        string authToken,
                        string category,
                        Dictionary<string, string> additionalHeaders = null)
        {
            if (!File.Exists(filePath))
            {
                throw new UploaderException("File " + filePath + " not found");
            }

            Lumberjack.Log(Lumberjack.Severity.Debug, "Uploading bug report: " + filePath + ". Category: " + category);

            // The stream stays open for the whole block because StreamContent reads it only when
            // the POST is sent.
            using (var stream = System.IO.File.OpenRead(filePath))
            {
                var client = new HttpClient();

                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var formData = new MultipartFormDataContent();

                var streamContent = new StreamContent(stream);
                streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
                // Name and file name are written with explicit quotes, so the part header carries
                // name="file" and the archive's bare file name rather than its full path.
                streamContent.Headers.ContentDisposition.Name = "\"file\"";
                streamContent.Headers.ContentDisposition.FileName = "\"" + Path.GetFileName(filePath) + "\"";
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                formData.Add(streamContent);

                formData.Add(new StringContent(description), "description");
                formData.Add(new StringContent(category), "category_id");
                formData.Add(new StringContent(authToken), "access_token");

                // Each entry becomes one more form field named by its key, not an HTTP header; a
                // null dictionary skips this step.
                if (additionalHeaders != null)
                {
                    foreach (KeyValuePair<string, string> pair in additionalHeaders)
                    {
                        formData.Add(new StringContent(pair.Value), pair.Key);
                    }
                }

                // Whole seconds since the Unix epoch in UTC, truncated to int, become the
                // session_id field.
                int epochTime = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                formData.Add(new StringContent(epochTime.ToString()), "session_id");

                // A one-element JSON array of the bare file name, for example ["report.zip"] for
                // C:\tmp\report.zip, names the single attachment.
                string uploadJson = JsonConvert.SerializeObject(new List<string> { Path.GetFileName(filePath) });
                Lumberjack.Log(Lumberjack.Severity.Debug, "Uploading files: " + uploadJson);

                formData.Add(new StringContent(uploadJson), "attachment_file_names");

                // Waiting on the tasks makes the method synchronous; the body is read even on
                // failure so it can go into both the log and the exception.
                Task<HttpResponseMessage> response = client.PostAsync(GraphEndpoint, formData);
                response.Wait();
                Task<string> respContent = response.Result.Content.ReadAsStringAsync();
                respContent.Wait();
                Lumberjack.Log(Lumberjack.Severity.Debug, "HTTP RESPONSE: " + response.Result.StatusCode.ToString() + ", " + respContent.Result);
                if (!response.Result.IsSuccessStatusCode)
                {
                    throw new UploaderException("Upload rejected: " + response.Result.StatusCode.ToString() + ", " + respContent.Result);
                }
            }
        }
    }
}
