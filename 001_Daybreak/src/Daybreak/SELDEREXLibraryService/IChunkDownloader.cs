/*
 * Contract for a downloader that takes a nested segment map and a total byte size, then reports
 * each finished chunk, or a failure, through its two events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Daybreak.SELDEREXLibraryService
{
    public interface IChunkDownloader
    {
        string CanonicalName { get; set; }

        string AssetPackageName { get; set; }

        event EventHandler<DownloadedChunkEventArgs> DownloadedChunk;
        event EventHandler ErrorDownloadingChunk;

        /// <summary>
        /// Results come back only through DownloadedChunk and ErrorDownloadingChunk, and an event
        /// reaches only the handlers attached when it is raised, so subscribe before calling.
        /// </summary>
        void RequestChunks(Dictionary<string, Dictionary<string, List<ulong>>> segmentMap, ulong totalDownloadSize);
    }
}
