/*
 * Adapts OafConnector to the "Librarian" channel. The constructor registers which payload class
 * each incoming message type deserialises into. Two methods send install progress and
 * chunk-download requests to fixed request paths. The Send and Recv classes below are the message
 * bodies.
 */
using Daybreak.IPC;
using System.Collections.Generic;
using static Daybreak.IPC.SendPayload;

namespace Daybreak.SELDEREXLibraryService.IPC
{
    public class LibrarianOafConnector : OafConnector
    {
        protected override string LogChannel { get => "Librarian"; }

        public LibrarianOafConnector() : base()
        {
            // Three message types are registered, each keyed by a constant from
            // LibrarianRecvPayloadTypes.
            Init(new Dictionary<string, System.Type>{
                { LibrarianRecvPayloadTypes.CHUNK_DOWNLOADED, typeof(RecvChunkDownloadedData) },
                { LibrarianRecvPayloadTypes.LIBRARIAN_CANCELLATION_REQUESTED, typeof(RecvLibrarianCancellationRequestData) },
                { LibrarianRecvPayloadTypes.LIBRARIAN_PRIORITY_CHANGE, typeof(RecvLibrarianPriorityChangeData) },
            });
        }

        /// <summary>
        /// No response callback is set, unlike RequestSegmentDownload.
        /// </summary>
        public void InstallProgressUpdate(string packageName, string assetPackageName, int stepPercent, string step)
        {
            SendPayloadToOaf(new SendPayload
            {
                requestName = RequestInstallProgressUpdate,
                requestData = new SendInstallProgressPayload
                {
                    package_name = packageName,
                    asset_package_name = assetPackageName,
                    step_percent = stepPercent,
                    step = step
                }
            });
        }

        /// <summary>
        /// Setting OnRecvResponse sends the reply to callbackCoroutine. neededChunks and
        /// totalDownloadSize are passed on unchanged.
        /// </summary>
        public void RequestSegmentDownload(string packageName, string assetPackageName, Dictionary<string, Dictionary<string, List<ulong>>> neededChunks, ulong totalDownloadSize, SendCallbackCoroutine callbackCoroutine)
        {
            SendPayloadToOaf(new SendPayload
            {
                requestName = RequestSegmentDownloadLoc,
                requestData = new SendSegmentDownloadRequestPayload
                {
                    package_name = packageName,
                    asset_package_name = assetPackageName,
                    chunks = neededChunks,
                    total_size = totalDownloadSize,
                },
                OnRecvResponse = callbackCoroutine
            });
        }

        /// <summary>
        /// These are the request paths that the two send methods use as requestName.
        /// </summary>
        private static readonly string RequestInstallProgressUpdate = "/library/update_librarian_progress";
        private static readonly string RequestSegmentDownloadLoc = "/package/request_package_chunks";
    }

    /// <summary>
    /// Each constant's value is the same as its name, and these strings are the keys registered in
    /// the constructor.
    /// </summary>
    public class LibrarianRecvPayloadTypes
    {
        public const string CHUNK_DOWNLOADED = "CHUNK_DOWNLOADED";
        public const string LIBRARIAN_CANCELLATION_REQUESTED = "LIBRARIAN_CANCELLATION_REQUESTED";
        public const string LIBRARIAN_PRIORITY_CHANGE = "LIBRARIAN_PRIORITY_CHANGE";
    }

    public class RecvChunkDownloadedData : RecvInnerDataBase
    {
        public string path = string.Empty;
    }

    public class RecvLibrarianCancellationRequestData : RecvInnerDataBase
    {
        public string reason = string.Empty;
    }

    public class RecvLibrarianPriorityChangeData : RecvInnerDataBase
    {
        public string priority = string.Empty;
    }

    public class SendInstallProgressPayload : SendInnerDataBase
    {
        public string package_name = string.Empty;
        public string asset_package_name = string.Empty;
        public int step_percent;
        public string step = string.Empty;
    }

    /// <summary>
    /// chunks is nested two string-keyed levels deep, ending in lists of ulong, and is sent exactly
    /// as the caller built it.
    /// </summary>
    public class SendSegmentDownloadRequestPayload : SendInnerDataBase
    {
        public string package_name = string.Empty;
        public string asset_package_name = string.Empty;
        public Dictionary<string, Dictionary<string, List<ulong>>> chunks;
        public ulong total_size;
    }
}
