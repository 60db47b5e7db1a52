/*
 * Rebuilds the files of one or more chunked packages in a staging directory by reusing data
 * already on disk and then writing downloaded segments into place. The constructor merges each
 * package's file table into one name-keyed table, from which lazily built weak-hash and
 * strong-hash indexes feed a native scan that finds known chunks inside existing staging or
 * install files. That scan fills shared state (found chunk locations, exactly placed chunks and
 * whole files), which the later steps read: the outstanding segment map, the allocation and copy
 * pass, the receive loop that drains a queue of downloaded segment paths, verification and final
 * installation. The outstanding map is computed once and cached, so FindExistingChunks has to run
 * before the first access to it. FindExistingWholeFiles has to run before FindExistingChunks if
 * install-directory files are to get the quick scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Daybreak.Library.Models;
using Daybreak.SELDEREXLibraryService.Libraries;
using Daybreak.Core;
using Daybreak.Util;
using static Daybreak.Library.Models.ChunkedManifest;
using static Daybreak.Core.Io;
using static Daybreak.Core.Native;
using static Daybreak.Core.Lumberjack;
using static Daybreak.Util.Mixins;

namespace Daybreak.SELDEREXLibraryService.Packages
{
    /// <summary>
    /// Holds all installation state for one set of package manifests, so a single instance is meant
    /// to be driven through the scan, allocate, receive, verify and install steps in turn.
    /// </summary>
    public class ChunkedPackageInstaller
    {
        /// <summary>
        /// Producer/consumer queue of downloaded segment file paths; AddSegmentToQueue adds to it,
        /// and SegmentReceiveLoop blocks on Take until a path arrives, so the two can run on
        /// different threads.
        /// </summary>
        BlockingCollection<string> _segmentQueue = new BlockingCollection<string>();

        /// <summary>
        /// Maps a strong hash to the full path and byte offset of one copy of that chunk already on
        /// disk; when a chunk is found more than once, the last location seen wins. Any hash
        /// present here is left out of the outstanding download map.
        /// </summary>
        Dictionary<string, System.Tuple<string, ulong>> _foundChunks = new Dictionary<string, System.Tuple<string, ulong>>();
        /// <summary>
        /// Pairs of relative file name and byte offset where the quick scan found the expected
        /// segment already sitting at its final position, so allocation can skip copying it.
        /// </summary>
        HashSet<System.Tuple<string, ulong>> exactChunks = new HashSet<System.Tuple<string, ulong>>();
        /// <summary>
        /// Relative names whose previous-manifest hash and on-disk size both match;
        /// FindExistingChunks quick-scans these files when they are read from the install
        /// directory.
        /// </summary>
        HashSet<string> _likelyWholeFiles = new HashSet<string>();

        /// <summary>
        /// Package canonical name mapped to that package's files, keyed by relative file name; it
        /// drives the per-package outstanding map and the download-size total.
        /// </summary>
        private Dictionary<string, Dictionary<string, ChunkedFile>> FilesByCanonicalName { get; }
        /// <summary>
        /// The union of every package's file table, with names kept unique by the constructor.
        /// </summary>
        private Dictionary<string, ChunkedFile> Files { get; }
        /// <summary>
        /// Relative file name mapped to the full path (in staging or install) of a copy already
        /// found to match every segment, so that file needs no copying, downloading or
        /// verification.
        /// </summary>
        Dictionary<string, string> _wholeFiles = new Dictionary<string, string>();

        // We use a lazy evaluator to avoid processing these until absolutely necessary
        // This way we don't waste a bunch of time precomputing things that aren't needed.
        private Lazy<Dictionary<ulong, Dictionary<string, ulong>>> _weakToStrongSizeMap;

        /// <summary>
        /// Canonical name mapped to strong hash mapped to a two-item list of segment index and
        /// compressed size; it stays null until OutstandingSegmentMap is first read.
        /// </summary>
        Dictionary<string, Dictionary<string, List<ulong>>> _outstandingSegmentMap;
        /// <summary>
        /// Flattened array of every distinct weak/strong hash pair with its uncompressed size,
        /// passed to the native chunk search.
        /// </summary>
        private Lazy<Native.Chunk[]> _allDesiredChunks;
        /// <summary>
        /// Per strong hash count of failed decompress or validate attempts, read by
        /// AttemptSegmentRetry.
        /// </summary>
        Dictionary<string, int> _segmentFailures = new Dictionary<string, int>();
        const int MaxFailuresForSegment = 3;
        /// <summary>
        /// Sum of every file's FileSize, used as the denominator for scan, receive and verify
        /// progress.
        /// </summary>
        private ulong _totalFilesSize;

        /// <summary>
        /// Merges the per-package tables into Files, starting from an empty dictionary as the Union
        /// seed. Union drops only pairs that are equal as key/value pairs, so the same name
        /// carrying a different ChunkedFile in two packages reaches the loop twice and throws
        /// ErrorDuplicateFileName.
        /// </summary>
        public ChunkedPackageInstaller(Dictionary<string, Dictionary<string, ChunkedFile>> filesByCanonicalName)
        {
            this.FilesByCanonicalName = filesByCanonicalName;
            IEnumerable<KeyValuePair<string, ChunkedFile>> aggregatedFiles = new Dictionary<string, ChunkedFile>();

            aggregatedFiles = FilesByCanonicalName.Values.Aggregate(aggregatedFiles, (current, next) => current.Union(next));
            this.Files = new Dictionary<string, ChunkedFile>();
            foreach (KeyValuePair<string, ChunkedFile> file in aggregatedFiles)
            {
                if (this.Files.ContainsKey(file.Key))
                {
                    throw new LibrarianException("DLC package contains duplicate file name: '" + file.Key + "'", Error.ErrorDuplicateFileName);
                }

                this.Files[file.Key] = file.Value;
            }

            // Both indexes are deferred; the chunk array pulls the size map when it is first
            // evaluated, so FindExistingChunks is what ends up triggering the work on both.
            this._weakToStrongSizeMap = new Lazy<Dictionary<ulong, Dictionary<string, ulong>>>(this.ComputeWeakToStrongSizeMap);
            this._allDesiredChunks = new Lazy<Native.Chunk[]>(ComputeAllDesiredChunks);
            // Each size is summed as long and cast back to ulong.
            this._totalFilesSize = (ulong)Files.Sum(package => (long)package.Value.FileSize);
        }

        /// <summary>
        /// Rebuilt from Files on every read, so callers that loop over it pay for a new dictionary
        /// each time.
        /// </summary>
        private Dictionary<string, string> FileHashes => Files.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Sha256);

        private IEnumerable<string> FileNames => Files.Select(it => it.Key);

        /// <summary>
        /// The first read computes the map from _foundChunks and caches it, so chunks found after
        /// that point are not reflected. Reading it before FindExistingChunks would mark every
        /// segment as missing.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<ulong>>> OutstandingSegmentMap => _outstandingSegmentMap ?? 
            (_outstandingSegmentMap = GetMissingSegments());

        /// <summary>
        /// Returns a new set of every outstanding strong hash across all packages; the caller owns
        /// it and may change it without touching the cached map.
        /// </summary>
        public HashSet<string> OutstandingSegments
        {
            get
            {
                HashSet<string> segmentSet = new HashSet<string>();
                foreach (KeyValuePair<string, Dictionary<string, List<ulong>>> files in OutstandingSegmentMap)
                {
                    segmentSet.UnionWith(files.Value.Keys);
                }
                return segmentSet;
            }
        }

        public ulong TotalFileSize => _totalFilesSize;

        /// <summary>
        /// Search for files in a previous install directory that are the right size and have the right sha256 and consider them whole files
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="installDir"></param>
        /// <param name="token"></param>
        /// <param name="existingPackage"></param>
        public void FindExistingWholeFiles(IntPtr transaction, string installDir, CancellationToken token, CommonManifest existingPackage)
        {
            // With no earlier package there is nothing to compare against, so no file is marked
            // likely whole.
            if (existingPackage == null)
            {
                return;
            }

            foreach (KeyValuePair<string, string> it in FileHashes)
            {
                token.ThrowIfCancellationRequested();
                string fileName = it.Key;
                string sha256 = it.Value;
                // A file counts only when the earlier manifest listed the same name with the same
                // SHA-256. The on-disk content is not hashed here; only its size is checked below.
                if (!existingPackage.FileHashes.ContainsKey(fileName) || existingPackage.FileHashes[fileName] != sha256)
                {
                    continue;
                }
                string path = Path.Combine(installDir, fileName);
                if (!PathIsFile(transaction, path) || GetFileSize(transaction, path) != Files[fileName].FileSize)
                {
                    continue;
                }
                _likelyWholeFiles.Add(fileName);
            }
        }

        /// <summary>
        /// Handles files that the previous manifest listed but the new one drops (names compared
        /// ignoring case). Files whose content still matches the old hash are left behind. Modified
        /// ones are hard-linked into staging so the edits survive the swap.
        /// </summary>
        public void HardlinkChangedStaleFiles(CommonManifest previousManifest, string installDir, string stagingDir)
        {
            foreach (string previousFileName in previousManifest.FileNames.Except(FileNames, StringComparer.OrdinalIgnoreCase))
            {
                string previousHash = previousManifest.FileHashes[previousFileName];
                string existingFilePath = Path.Combine(installDir, previousFileName);

                // An unchanged stale file is logged and skipped, so it is not carried into
                // staging.
                if (PackageOperation.ValidateHash(null, existingFilePath, previousHash))
                {
                    Log(Severity.Spam, "Allowing deletion of stale file '" + previousFileName + "'.");
                    continue;
                }

                Log(Severity.Warning, "Stale file '" + previousFileName + "' has been modified and will be moved to new installation.");
                try
                {
                    string stagingPath = Path.Combine(stagingDir, previousFileName);
                    // Any file already at the staging path is deleted first, because the hard link
                    // is created at that path.
                    if (PathIsFile(null, stagingPath))
                    {
                        DeleteFile(null, stagingPath);
                    }

                    CreateHardLink(null, stagingPath, existingFilePath);
                }
                catch (IoException e)
                {
                    Log(Severity.Error, $"Error linking stale file '{previousFileName}'.\n{e}");
                }
            }
        }

        /// <summary>
        /// Preserves files in the old install directory that neither manifest knows about by
        /// hard-linking them into staging. Files the new manifest expects are left alone so they
        /// are not overwritten by a leftover.
        /// </summary>
        public void HardlinkUnknownFiles(CommonManifest previousManifest, string installDir, string stagingDir)
        {
            foreach (string file in RecursivelyEnumerateFiles(transaction: null, baseDirectory: installDir))
            {
                // Turns the full path into a manifest-style relative name: for example, with an
                // install directory of C:\Game, "C:\Game\mods\a.txt" becomes "mods\a.txt". Replace
                // removes every occurrence of the directory string, not only the leading one.
                string filePath = file.Replace(installDir, "").RemovePrefix(@"\");
                if (previousManifest.FileNames.Contains(filePath))
                {
                    continue;
                }

                if (FileNames.Contains(filePath))
                {
                    Log(Severity.Warning, "File exists in old install directory that's not in old manifest but is in new: " + filePath);
                    continue;
                }

                Log(Severity.Warning, "Moving unknown file in old installation to new: " + filePath);
                try
                {
                    string stagingPath = Path.Combine(stagingDir, filePath);
                    if (PathIsFile(null, stagingPath))
                    {
                        DeleteFile(null, stagingPath);
                    }

                    CreateHardLink(null, stagingPath, file);
                }
                catch (IoException e)
                {
                    Log(Severity.Error, $"Error linking stale file '{file}'.\n{e}");
                }
            }
        }

        /// <summary>
        /// Asks native code to locate every desired chunk in each file's staging copy, or else its
        /// install copy, and records what it finds. When a quick scan is used, only chunks at their
        /// exact aligned offset count. A file whose every segment is in place is recorded as whole.
        /// </summary>
        public void FindExistingChunks(string stagingDir, string installDir, ChunkedProgressUpdater updater, CancellationToken token, bool quickScanStaging = false)
        {
            ulong allBytesChecked = 0;
            ulong totalFileSize = TotalFileSize;
            Native.Chunk[] desiredChunks = _allDesiredChunks.Value;

            // The native search has to be loaded with the full weak/strong hash table before any
            // ChunksInFile call.
            InitializeWithChunks(desiredChunks.Length, desiredChunks);

            foreach (KeyValuePair<string, ChunkedFile> it in Files)
            {
                token.ThrowIfCancellationRequested();
                string file = it.Key;
                ChunkedFile fileInfo = it.Value;
                ulong segmentLength = fileInfo.SegmentSize;
                bool quickScan = false;
                string path = null;
                string installPath = Path.Combine(installDir, file);
                string stagingPath = Path.Combine(stagingDir, file);
                // The staging copy takes priority over the install copy. Staging files are
                // quick-scanned only when the caller asks; install files are quick-scanned when
                // FindExistingWholeFiles marked them likely whole.
                if (PathIsFile(null, stagingPath))
                {
                    path = stagingPath;
                    quickScan = quickScanStaging;
                }
                else if (PathIsFile(null, installPath))
                {
                    path = installPath;
                    quickScan = _likelyWholeFiles.Contains(file);
                }
                else
                {
                    // A file missing from both places is taken out of the progress total, so the
                    // scan can still reach 100%.
                    totalFileSize -= fileInfo.FileSize;
                    continue;
                }

                Log(Severity.Spam, "Looking for known chunks in file " + path);

                SafeFileHandle handle;
                try
                {
                    // Opened read-only with a sequential-scan hint, and other readers are allowed
                    // while the scan runs.
                    handle = CreateFile(null, path, AccessRight.GenericRead, FileShareMode.Read,
                        FileCreationDisposition.OpenExisting, FileAttribute.Normal | FileAttribute.FlagSequentialScan);
                }
                catch (IoException e)
                {
                    throw new LibrarianException("Error opening file '" + path + "'", Error.ErrorFindingExistingChunks, e);
                }

                using (handle)
                {
                    ulong sizeBytes = 0;
                    try
                    {
                        sizeBytes = GetFileSize(handle);
                    }
                    catch (Exception e)
                    {
                        throw new LibrarianException(
                            $"Error reading file size '{path}'.  [{Marshal.GetLastWin32Error()}]",
                            Error.ErrorFindingExistingChunks, e);
                    }

                    // Native progress callback that reports bytes of the current file plus those
                    // of files already finished. Returning false once cancellation is requested
                    // tells the native scan to stop.
                    ProgressCallback callback = (bytesProcessed) =>
                    {
                        updater?.UpdateInstallProgress(allBytesChecked + bytesProcessed,
                            totalFileSize, ChunkedProgressUpdater.InstallStep.Scanning);
                        return !token.IsCancellationRequested;
                    };

                    // One slot per possible segment-aligned position plus one: for example, a 10
                    // MiB file with 1 MiB segments gets 10 + 1 = 11 slots.
                    ChunkLocation[] locations = new ChunkLocation[sizeBytes / segmentLength + 1];
                    int numChunks = ChunksInFile(handle.DangerousGetHandle(), segmentLength, locations, callback, quickScan);

                    // The delegate is passed to native code, so this reference keeps it from being
                    // collected until ChunksInFile has returned.
                    GC.KeepAlive(callback);

                    int numExactChunks = 0;
                    for (int j = 0; j < numChunks; j++)
                    {
                        string strongHash = locations[j].strongHash;
                        ulong offset = locations[j].fileOffset;
                        // In a full scan, every chunk found anywhere in the file becomes a copy
                        // source, whatever its offset.
                        if (!quickScan)
                        {
                            Log(Severity.Spam,
                                $"Found chunk {strongHash} in file {file} at offset {offset}");
                            _foundChunks[strongHash] = new System.Tuple<string, ulong>(path, offset);
                            continue;
                        }
                        // For example, with 1 MiB segments, offset 2 MiB gives index 2 and matches
                        // exactly, while offset 1.5 MiB gives index 1, whose start of 1 MiB
                        // differs, so it is skipped. A match also needs the manifest's hash at
                        // that index.
                        int index = (int)(offset / fileInfo.SegmentSize);
                        if ((long)offset != index * (long)fileInfo.SegmentSize ||
                            fileInfo.Segments[index].StrongHash != strongHash)
                        {
                            continue;
                        }
                        Log(Severity.Spam,
                            $"Found exact location chunk {strongHash} in file {file} at offset {offset}");
                        _foundChunks[strongHash] = new System.Tuple<string, ulong>(path, offset);
                        // Keyed by the relative name rather than the full path, so
                        // AllocateAndCopyExistingData can match it against the destination file.
                        exactChunks.Add(new System.Tuple<string, ulong>(file, offset));
                        numExactChunks++;
                    }

                    // In a quick scan, the file is whole when every manifest segment was found at
                    // its own position.
                    if (numExactChunks == fileInfo.Segments.Count)
                    {
                        Log(Severity.Spam, "File '" + file + "' is already whole (quickscan).");
                        _wholeFiles[file] = path; 
                    }
                    else if (numChunks == fileInfo.Segments.Count && sizeBytes == fileInfo.FileSize)
                    {
                        bool equal = true;
                        for (int i = 0; i < fileInfo.Segments.Count; i++)
                        {
                            ChunkedSegment segment = fileInfo.Segments[i];
                            ulong expectedOffset = (ulong)i * fileInfo.SegmentSize;
                            if (locations[i].strongHash != segment.StrongHash || locations[i].fileOffset != expectedOffset)
                            {
                                equal = false;
                            }
                        }

                        if (equal)
                        {
                            Log(Severity.Spam, "File '" + file + "' is already whole.");
                            _wholeFiles[file] = path;
                        }
                    }

                    // Progress advances by the manifest size rather than the measured size, so it
                    // stays consistent with totalFileSize.
                    allBytesChecked += fileInfo.FileSize;
                    updater?.UpdateInstallProgress(allBytesChecked, totalFileSize,
                        ChunkedProgressUpdater.InstallStep.Scanning);
                }
            }
        }

        /// <summary>
        /// Makes leftover staging files fit to resume into. Hard-linked files are deleted, because
        /// writing through a link would also change the other name, such as an install-directory
        /// file. Files of the wrong size are recreated empty at the expected length.
        /// </summary>
        public void PrepareStagingDirForResume(string stageDir, CancellationToken token)
        {
            Log(Severity.Debug, "Checking stale files");
            foreach (KeyValuePair<string, ChunkedFile> it in Files)
            {
                token.ThrowIfCancellationRequested();
                string file = it.Key;
                ChunkedFile fileInfo = it.Value;
                string stageFile = Path.Combine(stageDir, file);
                if (!PathIsFile(null, stageFile))
                {
                    continue;
                }

                try
                {
                    // More than one link means the file shares its data with another path, so it
                    // is removed rather than reused.
                    if (GetFileLinkCount(stageFile) > 1)
                    {
                        Log(Severity.Spam, "Deleting hard link: " + stageFile);
                        DeleteFile(null, stageFile);
                        continue;
                    }
                }
                catch (IoException e)
                {
                    throw new LibrarianException("Error processing file linkage for '" + stageFile + "'.",
                        Error.ErrorFixingStagingFiles, e);
                }

                ulong fileSize;
                try
                {
                    fileSize = GetFileSize(null, stageFile);
                }
                catch (IoException e)
                {
                    throw new LibrarianException("Error getting size for file '" + stageFile + "'.",
                        Error.ErrorFixingStagingFiles, e);
                }

                if (fileSize != fileInfo.FileSize)
                {
                    Log(Severity.Debug, "File '" + stageFile + "' is the wrong size; fixing.");
                    SafeFileHandle handle;
                    try
                    {
                        // CreateAlways truncates the existing file, so any partial content is
                        // discarded before the length is set.
                        handle = CreateFile(null, stageFile, AccessRight.GenericWrite, FileShareMode.Read, FileCreationDisposition.CreateAlways, FileAttribute.Normal);
                    }
                    catch (Exception e)
                    {
                        throw new LibrarianException(
                            $"Error opening file '{stageFile}'.\n{e}",
                            Error.ErrorFixingStagingFiles);
                    }

                    try
                    {
                        using (handle)
                        using (FileStream fileStream = new FileStream(handle, FileAccess.Write))
                        {
                            // Extending the truncated file to FileSize leaves a file of the right
                            // length for segments to be written into at their offsets.
                            fileStream.SetLength((long)fileInfo.FileSize);
                        }
                        continue;
                    }
                    catch (Exception e)
                    {
                        throw new LibrarianException("Error fixing file size on'" + stageFile + "'.",
                            Error.ErrorFixingStagingFiles, e);
                    }
                }
                Log(Severity.Spam, "Stale file '" + stageFile + "' is ok.");
            }
        }

        /// <summary>
        /// Builds weak hash to strong hash to uncompressed size across every segment of every file.
        /// Segments that repeat a weak/strong pair collapse to one entry, and the last size written
        /// wins.
        /// </summary>
        private Dictionary<ulong, Dictionary<string, ulong>> ComputeWeakToStrongSizeMap()
        {
            Log(Severity.Debug, "Computing hash map");
            Dictionary<ulong, Dictionary<string, ulong>> hashMap = new Dictionary<ulong, Dictionary<string, ulong>>();
            foreach (KeyValuePair<string, ChunkedFile> file in Files)
            {
                foreach (ChunkedSegment segment in file.Value.Segments)
                {
                    if (!hashMap.ContainsKey(segment.WeakHash))
                    {
                        hashMap[segment.WeakHash] = new Dictionary<string, ulong>();
                    }

                    hashMap[segment.WeakHash][segment.StrongHash] = segment.UncompressedSize;
                }
            }

            return hashMap;
        }

        /// <summary>
        /// Counts the entries first so the array can be sized exactly, then fills it in the same
        /// enumeration order.
        /// </summary>
        private Native.Chunk[] ComputeAllDesiredChunks()
        {
            Dictionary<ulong, Dictionary<string, ulong>> strongSizeMap = _weakToStrongSizeMap.Value;
            ulong numChunks = 0;
            foreach (KeyValuePair<ulong, Dictionary<string, ulong>> it in strongSizeMap)
            {
                numChunks += (ulong)it.Value.Count;
            }

            Native.Chunk[] ret = new Native.Chunk[numChunks];
            ulong i = 0;
            foreach (KeyValuePair<ulong, Dictionary<string, ulong>> it in strongSizeMap)
            {
                foreach (KeyValuePair<string, ulong> strongHashSize in it.Value)
                {
                    ret[i].weakHash = it.Key;
                    ret[i].strongHash = strongHashSize.Key;
                    ret[i].size = strongHashSize.Value;
                    i++;
                }
            }

            return ret;
        }

        /// <summary>
        /// Linear search over all segments of all files that returns the first segment with the
        /// given strong hash, or null when none matches.
        /// </summary>
        private ChunkedSegment FindByStrongHash(string strongHash)
        {
            foreach (KeyValuePair<string, ChunkedFile> file in Files)
            {
                foreach (ChunkedSegment seg in file.Value.Segments)
                {
                    if (seg.StrongHash == strongHash)
                    {
                        return seg;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// For each package, lists every segment whose strong hash was not found on disk. The
        /// stored first element is the segment's index in its file, because the counter advances by
        /// one per segment, not by bytes. A hash repeated within one package keeps one entry,
        /// holding the index of its last occurrence.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<ulong>>> GetMissingSegments()
        {
            ulong maxSegSize = 0;
            Dictionary<string, Dictionary<string, List<ulong>>> mapping = new Dictionary<string, Dictionary<string, List<ulong>>>();
            foreach (KeyValuePair<string, Dictionary<string, ChunkedFile>> dlcKvp in FilesByCanonicalName)
            {
                mapping[dlcKvp.Key] = new Dictionary<string, List<ulong>>();
                foreach (KeyValuePair<string, ChunkedFile> file in dlcKvp.Value)
                {
                    ulong offset = 0;
                    foreach (ChunkedSegment segment in file.Value.Segments)
                    {
                        if (!_foundChunks.ContainsKey(segment.StrongHash))
                        {
                            mapping[dlcKvp.Key][segment.StrongHash] = new List<ulong> { offset, segment.CompressedSize };
                            maxSegSize = Math.Max(offset, maxSegSize);
                        }

                        offset += 1;
                    }
                }
            }

            return mapping;
        }

        /// <summary>
        /// Sums the compressed size of every segment in every package, repeats included. It does
        /// not consult _foundChunks, so it is the full package size rather than what remains to be
        /// downloaded.
        /// </summary>
        public ulong TotalDownloadSize
        {
            get
            {
                ulong totalSize = 0;
                foreach (KeyValuePair<string, Dictionary<string, ChunkedFile>> dlcKvp in FilesByCanonicalName)
                {
                    foreach (KeyValuePair<string, ChunkedFile> file in dlcKvp.Value)
                    {
                        foreach (ChunkedSegment segment in file.Value.Segments)
                        {
                            totalSize += segment.CompressedSize;
                        }
                    }
                }

                return totalSize;
            }
        }

        /// <summary>
        /// Lazily yields every place a strong hash occurs, as relative name and byte offset; for
        /// example, index 3 with 1 MiB segments yields offset 3 MiB. The receive loop writes one
        /// decompressed chunk to each yielded place.
        /// </summary>
        public IEnumerable<System.Tuple<string, ulong>> GetSegmentLocations(string strongHash)
        {
            foreach (KeyValuePair<string, ChunkedFile> it in Files)
            {
                string fileName = it.Key;
                ChunkedFile fileInfo = it.Value;
                ulong offset = 0;
                foreach (ChunkedSegment segment in fileInfo.Segments)
                {
                    if (segment.StrongHash == strongHash)
                    {
                        yield return new System.Tuple<string, ulong>(fileName, offset);
                    }

                    offset += fileInfo.SegmentSize;
                }
            }
        }

        /// <summary>
        /// Creates each non-whole file in destDir at its full size and fills in every segment that
        /// already exists on disk. Whole files are instead hard-linked from where they were found,
        /// unless they already sit in the destination directory. Segments with no copy are left for
        /// the receive loop.
        /// </summary>
        public void AllocateAndCopyExistingData(string destDir, CancellationToken token, ChunkedProgressUpdater updater, bool hardlinkWholeFiles = true)
        {
            int totalProcessed = 0;
            foreach (KeyValuePair<string, ChunkedFile> it in Files)
            {
                totalProcessed++;
                token.ThrowIfCancellationRequested();
                string file = it.Key;
                ChunkedFile fileInfo = it.Value;
                string destination = Path.Combine(destDir, file);


                if (_wholeFiles.ContainsKey(file))
                {
                    Log(Severity.Spam, "File " + file + " is already whole");
                    string newFile = _wholeFiles[file];
                    // GetDirectoryName is taken from the full paths, so a whole file found in
                    // destDir itself is neither linked onto itself nor given a new destination
                    // file.
                    if (hardlinkWholeFiles && GetDirectoryName(newFile) != GetDirectoryName(destination))
                    {
                        try
                        {
                            Log(Severity.Spam, "Hardlinking " + newFile + " to " + destination);
                            CreateHardLink(null, destination, newFile);
                        }
                        catch (IoException e)
                        {
                            throw new LibrarianException("Unable to create hard link to whole file '" + newFile + "'", Error.ErrorAllocatingFiles, e);
                        }
                    }

                    continue;
                }

                if (PathIsFile(null, destination))
                {
                    Log(Severity.Spam, "File " + file + " already exists");
                }
                else
                {
                    string destinationDir = GetDirectoryName(destination);
                    try
                    {
                        RecursivelyCreateDirectory(null, destinationDir);
                    }
                    catch (Exception e)
                    {
                        throw new LibrarianException("Unable to create directory '" + destinationDir + "'", Error.ErrorAllocatingFiles, e);
                    }
                }
                SafeFileHandle handle;
                try
                {
                    // OpenAlways keeps existing content, so a resumed staging file keeps the
                    // segments already written into it.
                    handle = CreateFile(null, destination, AccessRight.GenericRead | AccessRight.GenericWrite, FileShareMode.Read | FileShareMode.Write,
                        FileCreationDisposition.OpenAlways, FileAttribute.Normal);
                }
                catch (Exception e)
                {
                    throw new LibrarianException(
                        $"Error opening file '{destination}'.\n{e}",
                        Error.ErrorAllocatingFiles);
                }
                try
                {
                    using (handle)
                    using (FileStream fileStream = new FileStream(handle, FileAccess.Write))
                    {
                        // Setting the length first means later writes at segment offsets always
                        // land inside the file.
                        fileStream.SetLength((long)fileInfo.FileSize);

                        int segmentIndex = 0;
                        foreach (ChunkedSegment segment in fileInfo.Segments)
                        {
                            token.ThrowIfCancellationRequested();

                            long offset = segmentIndex * (long)fileInfo.SegmentSize;
                            // A segment recorded as exactly placed at this offset is not copied
                            // again.
                            if (exactChunks.Contains(new System.Tuple<string, ulong>(file, (ulong)offset)))
                            {
                                Log(Severity.Spam, "Segment " + segment.StrongHash + " is already in the correct place in " + file);
                            }
                            else if (_foundChunks.ContainsKey(segment.StrongHash))
                            {
                                var item = _foundChunks[segment.StrongHash];

                                Log(Severity.Spam, $"Copying segment {segment.StrongHash} {fileInfo.SegmentSize} bytes from {item.Item1}:{item.Item2} to {destination}:{offset}");
                                SafeFileHandle sourceHandle;
                                try
                                {
                                    // The source file is reopened once per copied segment, and
                                    // writers are allowed, because the source can be the same file
                                    // as the destination.
                                    sourceHandle = CreateFile(null, item.Item1, AccessRight.GenericRead, FileShareMode.Read | FileShareMode.Write,
                                        FileCreationDisposition.OpenExisting, FileAttribute.Normal);
                                }
                                catch (Exception e)
                                {
                                    throw new LibrarianException(
                                        $"Error opening file '{item.Item1}'.\n{e}",
                                        Error.ErrorAllocatingFiles);
                                }
                                using (sourceHandle)
                                using (FileStream sourceFileStream = new FileStream(sourceHandle, FileAccess.Read))
                                {
                                    sourceFileStream.Seek((long)item.Item2, SeekOrigin.Begin);
                                    fileStream.Seek(offset, SeekOrigin.Begin);
                                    // Always copies a full SegmentSize bytes from the source
                                    // offset to the segment's offset in the destination.
                                    sourceFileStream.CopyNumberOfBytesTo(fileStream, (int)fileInfo.SegmentSize);
                                }
                            }

                            ++segmentIndex;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new LibrarianException(
                        $"Error creating '{destination}'.  [{Marshal.GetLastWin32Error()}]",
                        Error.ErrorAllocatingFiles, e);
                }

                if (updater != null)
                {
                    // Progress here counts files rather than bytes.
                    updater.UpdateInstallProgress((ulong)totalProcessed, (ulong)Files.Count, ChunkedProgressUpdater.InstallStep.Allocating);
                }
            }
        }

        public void AddSegmentToQueue(string path)
        {
            this._segmentQueue.Add(path);
        }

        /// <summary>
        /// Waits for downloaded segment files, then decompresses and validates each one and writes
        /// it to every offset that uses it. It returns Success once every outstanding hash has been
        /// consumed, or an error code when a segment runs out of retries or a destination cannot be
        /// opened. Cancellation surfaces as OperationCanceledException from Take.
        /// </summary>
        public Error SegmentReceiveLoop(string destDir, CancellationToken cancelToken, Action<ulong, ulong> progressCallback = null, bool deleteSegmentFiles = true)
        {
            // Reading OutstandingSegments also builds _outstandingSegmentMap if needed, which
            // MarkChunkDone relies on later in the loop.
            HashSet<string> segments = OutstandingSegments;
            Dictionary<string, int> numChunksByFile = new Dictionary<string, int>();
            Dictionary<string, FileStream> streamsByFile = new Dictionary<string, FileStream>();
            ulong bytesWritten = 0;

            // Shared decompression buffer that Uncompress receives by reference, so it can be
            // reused across chunks.
            byte[] buffer = null;

            // Counts how many writes each file will receive: one for each segment occurrence whose
            // hash is outstanding. This matches the locations GetSegmentLocations later yields, so
            // a file's count reaches zero on its last write.
            foreach (KeyValuePair<string, ChunkedFile> it in Files)
            {
                foreach (ChunkedSegment seg in it.Value.Segments)
                {
                    if (!segments.Contains(seg.StrongHash))
                    {
                        continue;
                    }

                    string file = it.Key;
                    if (!numChunksByFile.ContainsKey(file))
                    {
                        numChunksByFile.Add(file, 1);
                    }
                    else
                    {
                        numChunksByFile[file]++;
                    }
                }
            }

            // Open output streams are disposed on every way out: success, an early return, or
            // an exception such as the cancellation of Take.
            try
            {
                while (segments.Count > 0)
                {
                    string segment = this._segmentQueue.Take(cancelToken);
                    // The segment's strong hash is its file name in lower case. A path with an
                    // unknown hash is logged and dropped without changing the set of hashes still
                    // awaited.
                    string strongHash = Path.GetFileName(segment).ToLower();
                    ChunkedSegment myChunkInfo = this.FindByStrongHash(strongHash);
                    if (myChunkInfo == null)
                    {
                        Log(Severity.Error, "We received segment '" + strongHash + "' which we know nothing about");
                    }
                    else
                    {
                        Chunk chunk = new Chunk(segment, myChunkInfo.UncompressedSize, strongHash);
                        // The hash is taken out of the awaited set before it is processed, so when
                        // a decompress or validate failure continues the loop, this hash is no
                        // longer needed for the loop to end.
                        segments.Remove(strongHash);

                        try
                        {
                            chunk.Uncompress(ref buffer);
                        }
                        catch (Exception e)
                        {
                            Log(Severity.Error, $"Error deflating '{segment}'.{Environment.NewLine}{e}");
                            // AttemptSegmentRetry allows two failures per hash; the third failure
                            // makes the loop return ErrorDeflatingSegment.
                            if (!this.AttemptSegmentRetry(strongHash))
                            {
                                return Error.ErrorDeflatingSegment;
                            }

                            continue;
                        }

                        // The segment file is deleted after a successful decompress but before
                        // validation.
                        if (deleteSegmentFiles)
                        {
                            try
                            {
                                DeleteFile(null, segment);
                            }
                            catch (Exception e)
                            {
                                Log(Severity.Error, $"Unable to delete segment file '{segment}'.\n{e}");
                            }
                        }

                        try
                        {
                            chunk.Validate();
                        }
                        catch (Exception e)
                        {
                            Log(Severity.Error, $"Error validating: '{segment}'.{Environment.NewLine}{e}");
                            if (!this.AttemptSegmentRetry(strongHash))
                            {
                                return Error.ErrorDeflatingSegment;
                            }

                            continue;
                        }

                        foreach (System.Tuple<string, ulong> location in this.GetSegmentLocations(strongHash))
                        {
                            string fileName = location.Item1;
                            ulong offset = location.Item2;
                            string dest = Path.Combine(destDir, fileName);
                            Log(Severity.Spam, $"Writing segment '{strongHash}' to {dest} offset {offset}");
                            numChunksByFile[fileName]--;
                            streamsByFile.TryGetValue(fileName, out var stream);
                            // A destination stream is opened on the first write to a file and kept
                            // open until all of that file's expected writes are done.
                            if (stream == null)
                            {
                                SafeFileHandle sourceHandle;
                                try
                                {
                                    sourceHandle = CreateFile(null, dest, AccessRight.GenericRead | AccessRight.GenericWrite, FileShareMode.Read, FileCreationDisposition.OpenAlways, FileAttribute.Normal);
                                }
                                catch (Exception e)
                                {
                                    Log(Severity.Error, $"Error opening file '{dest}'.\n{e}");
                                    return Error.ErrorWrtingSegment;
                                }
                                stream = new FileStream(sourceHandle, FileAccess.Write);
                                streamsByFile.Add(fileName, stream);
                            }

                            if (!streamsByFile.TryGetValue(fileName, out var targetStream))
                            {
                                Log(Severity.Error, "Missing file stream for file '" + dest + "'.");
                                return Error.ErrorWrtingSegment;
                            }

                            targetStream.Seek((long)offset, SeekOrigin.Begin);
                            targetStream.Write(chunk.DecompressedChunk, 0, (int)myChunkInfo.UncompressedSize);
                            // Once a file's last outstanding segment has been written, its stream
                            // is closed and removed, so the finally block only disposes streams
                            // left open by an early exit.
                            if (numChunksByFile[fileName] == 0)
                            {
                                targetStream.Dispose();
                                streamsByFile.Remove(fileName);
                            }
                        }

                        bytesWritten += myChunkInfo.UncompressedSize;
                        // Progress is reported only when the number of hashes still awaited equals
                        // the number of paths waiting in the queue.
                        if (segments.Count - this._segmentQueue.Count == 0 && progressCallback != null)
                        {
                            progressCallback(bytesWritten, TotalFileSize);
                        }

                        // Removes the hash from every package's entry in the cached outstanding
                        // map, so OutstandingSegmentMap reflects the progress made.
                        MarkChunkDone(strongHash);
                    }
                }
            }
            finally
            {
                foreach (FileStream openStream in streamsByFile.Values)
                {
                    openStream.Dispose();
                }
            }

            Log(Severity.Debug, "Finished waiting for all the segments");
            return Error.Success;
        }

        /// <summary>
        /// Requires _outstandingSegmentMap to be built already; SegmentReceiveLoop ensures this by
        /// reading OutstandingSegments first.
        /// </summary>
        private void MarkChunkDone(string strongHash)
        {
            foreach (KeyValuePair<string, Dictionary<string, List<ulong>>> it in _outstandingSegmentMap)
            {
                if (!it.Value.ContainsKey(strongHash))
                {
                    continue;
                }

                it.Value.Remove(strongHash);
            }
        }

        /// <summary>
        /// Attempts to retry a chunk
        /// </summary>
        /// <param name="segment">The segment to retry</param>
        /// <returns>true if it should be retried; false otherwise</returns>
        private bool AttemptSegmentRetry(string segment)
        {
            if (!_segmentFailures.ContainsKey(segment))
            {
                _segmentFailures[segment] = 0;
            }

            _segmentFailures[segment]++;

            bool failed = _segmentFailures[segment] >= MaxFailuresForSegment;

            if (failed)
            {
                Log(Severity.Error, "Segment '" + segment + "' failed too many times.");
            }

            return !failed;
        }

        /// <summary>
        /// Moves each file from sourceDir into destDir, using a whole file's found location as the
        /// source when there is one. A whole file already in the destination directory is skipped.
        /// Each move is retried up to five times on IoException.
        /// </summary>
        public void InstallFiles(IntPtr? transaction, string sourceDir, string destDir, Action<ulong, ulong> progressCallback = null)
        {
            int totalCopied = 0;
            foreach (string file in FileNames)
            {
                string sourceFile = Path.Combine(sourceDir, file);
                string destFile = Path.Combine(destDir, file);

                if (_wholeFiles.ContainsKey(file))
                {
                    sourceFile = _wholeFiles[file];
                    if (GetDirectoryName(sourceFile) == GetDirectoryName(destFile))
                    {
                        continue;
                    }
                }

                Log(Severity.Spam, "moving from " + sourceFile + " to " + destFile);
                Retryable<IoException>(5, () => InstallTrustedFile(transaction, sourceFile, destFile));

                totalCopied++;

                if (progressCallback != null)
                {
                    // Skipped files do not advance the count, so the final report can stay below
                    // the file total.
                    progressCallback((ulong)totalCopied, (ulong)FileHashes.Count);
                }
            }
        }

        /// <summary>
        /// Calls InstallTrustedFile with the live install file as source and tempDir as destination
        /// for every file except whole files already in the install directory, which stay in place.
        /// </summary>
        public void HotSwapNonWholeFiles(IntPtr transaction, string installDir, string tempDir)
        {
            foreach (string fileName in FileNames)
            {
                string liveFile = Path.Combine(installDir, fileName);
                if (_wholeFiles.ContainsKey(fileName) && GetDirectoryName(_wholeFiles[fileName]) == GetDirectoryName(liveFile))
                {
                    continue;
                }

                string tempFile = Path.Combine(tempDir, fileName);
                if (PathIsFile(transaction, liveFile))
                {
                    InstallTrustedFile(transaction, liveFile, tempFile);
                }
            }
        }

        /// <summary>
        /// Hash-checks every file in dir except those recorded as whole, and returns false at the
        /// first missing or mismatched file. Whole files are not added to bytesVerified, so
        /// progress can end below TotalFileSize.
        /// </summary>
        public bool Verify(IntPtr? transaction, string dir, Action<ulong, ulong> progressCallback = null)
        {
            ulong bytesVerified = 0;
            foreach (KeyValuePair<string, ChunkedFile> it in Files)
            {
                string file = it.Key;
                string hash = it.Value.Sha256;
                string path = Path.Combine(dir, file);
                if (_wholeFiles.ContainsKey(file))
                {
                    Log(Severity.Spam, "File '" + path + "' doesn't need to be verified.");
                }
                else
                {
                    if (!PackageOperation.ValidateHash(transaction, path, hash))
                    {
                        Log(Severity.Error, "File '" + file + "' is missing or invalid.");
                        return false;
                    }

                    bytesVerified += it.Value.FileSize;
                    if (progressCallback != null)
                    {
                        progressCallback(bytesVerified, TotalFileSize);
                    }
                }
            }

            return true;
        }
    }
}
