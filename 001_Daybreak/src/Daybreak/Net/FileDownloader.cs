/*
 * Downloads a setup file into a new local file, with up to ten attempts and a delay that grows
 * after each failure. Each attempt passes Networker.GetStream the running byte offset and a
 * callback that records progress. After each attempt the loop adds that attempt's bytes to the
 * running total. A single DownloadStats record is reported when the download either succeeds or
 * gives up.
 */
using Daybreak.Bootstrap;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using static Daybreak.Core.Lumberjack;

namespace Daybreak.Net
{
    public static class FileDownloader
    {
        /// <summary>
        /// A 5000 ms BackoffDelay multiplied by the attempt number gives waits of 5 s, 10 s and so
        /// on up to 45 s after the ninth attempt. There is no wait after the tenth, because that
        /// attempt throws.
        /// </summary>
        private const int AttemptLimit = 10;
        private const int BackoffDelay = 5000;

        public class FileDownloaderException : Exception
        {
            public FileDownloaderException(string message, Exception innerException) : base(message, innerException)
            {
            }

            public FileDownloaderException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// This counts as a failed attempt, so the download is retried.
        /// </summary>
        public class FileDownloaderEofException : FileDownloaderException
        {
            public FileDownloaderEofException(long expected, long received) : base($"Unexpected EOF!  Expected {expected} bytes, but got {received}.")
            {
            }
        }

        public class DownloadStats
        {
            /// <summary>
            /// Null if we never got a response (e.g. timeout, dns failure, canceled)
            /// </summary>
            public DateTime? StartTransferTime { get; set; }
            public DateTime StartRequestTime { get; set; }
            public DateTime EndTime { get; set; }
            public long TotalBytesRead { get; set; }
            /// <summary>
            /// Null if we don't have it for some reason or other.
            /// </summary>
            public long? FileSize { get; set; }
            public int Tries { get; set; }
            public bool Success { get; set; }
        }

        public static async Task DownloadFile(
            Networker networker,
            ISetupFile setupFile,
            string downloadLocation,
            Action<long> progressCallback,
            CancellationToken cancellationToken,
            Action<DownloadStats> analyticsCallback
        )
        {
            DateTime requestStartTime = DateTime.UtcNow;
            DateTime? firstResponseReceivedTime = null;
            long cumulativeBytesRead = 0;
            long? fileSize = null;

            int attempts = 0;
            // null means we didn't actually quit the loop.  see finally blocks below.
            bool? success = null;


            // CreateNew throws if the file already exists. That happens before the loop, so no
            // stats are reported.
            using (var outputStream = File.Open(downloadLocation, FileMode.CreateNew))
            {
                while (true)
                {
                    ++attempts;
                    long bytesRead = 0;

                    // bytesRead is replaced on each call, not summed, so it holds the latest count
                    // this attempt reported.
                    Action<long, long, long?> getBytesSatisfying = (read, sinceLastCall, total) =>
                    {
                        // firstResponseReceivedTime is declared outside the loop, so it records
                        // only the first response across all attempts.
                        if (firstResponseReceivedTime == null)
                        {
                            firstResponseReceivedTime = DateTime.UtcNow;
                        }
                        bytesRead = read;
                        fileSize = total;
                        progressCallback?.Invoke(sinceLastCall);
                    };

                    try
                    {
                        // Passing cumulativeBytesRead as the offset makes each attempt continue
                        // from where the last one stopped, writing on into the same stream without
                        // rewinding it.
                        await networker.GetStream(setupFile.Uri, outputStream,
                            getBytesSatisfying, cancellationToken,
                            cumulativeBytesRead
                        );
                        // Only a short download is an error. With a FileSize of 1000, 600 bytes
                        // from earlier attempts and 300 from this one, 900 < 1000, so this attempt
                        // fails and is retried.
                        if (cumulativeBytesRead + bytesRead < setupFile.FileSize)
                        {
                            throw new FileDownloaderEofException(setupFile.FileSize, cumulativeBytesRead + bytesRead);
                        }
                        success = true;
                        return;
                    }
                    catch (Exception e)
                    {
                        Log(Severity.Warning, $"Download attempt {attempts} failed!\n{e}");
                        // Undo the progress callback since we're gonna try to redownload this chunk.
                        progressCallback?.Invoke(-bytesRead);
                        if (attempts >= AttemptLimit)
                        {
                            success = false;
                            throw new FileDownloaderException("Retry count exceeded!  Giving up.", e);
                        }

                        // If cancellation happens during the wait, the exception leaves the catch
                        // block with success still null, so no stats are reported.
                        await Task.Delay(BackoffDelay * attempts, cancellationToken);
                    }
                    finally
                    {
                        // The finally block runs on every exit, so the last attempt's bytes are
                        // counted before the stats are built. Stats are sent only once success is
                        // set: true on return, false when the limit is reached.
                        cumulativeBytesRead += bytesRead;
                        if (success != null)
                        {
                            analyticsCallback?.Invoke(new DownloadStats
                            {
                                StartTransferTime = firstResponseReceivedTime,
                                StartRequestTime = requestStartTime,
                                EndTime = DateTime.UtcNow,
                                TotalBytesRead = cumulativeBytesRead,
                                FileSize = fileSize,
                                Tries = attempts,
                                Success = (bool)success,
                            });
                        }
                    }
                }
            }
        }
    }
}
