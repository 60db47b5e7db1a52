/*
 * Verifies, installs, removes and describes package files on disk, passing a caller-supplied
 * transaction handle to every Io and Crypto call. Manifest file hashes drive it: Verify and
 * ValidateHash check files against them, DeleteStaleFiles compares two manifests, and Hotswap and
 * InstallZipPackage copy the files a manifest lists. The manifest writers serialise a manifest,
 * either full or mini, optionally with extra data, to a single file. Chunked installs take two
 * calls in order: InstallChunkedPackage prepares a staging directory and downloads missing chunks,
 * then FinishChunkedPackageInstall moves or copies the staged files into place, verifies them and
 * runs the caller's finish action.
 */
using Daybreak.Core;
using Daybreak.Library.Models;
using Daybreak.SELDEREXLibraryService.Libraries;
using Daybreak.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Daybreak.SELDEREXLibraryService.Packages
{
    /// <summary>
    /// Holds no state; most methods log a problem and report it through a false or Error return
    /// value instead of throwing the I/O exceptions they catch.
    /// </summary>
    public static class PackageOperation
    {
        /// <summary>
        /// Checks files in manifest order and stops at the first one that fails, so later files go
        /// unchecked. With three files that all pass, the callback receives (1,3), (2,3), (3,3) and
        /// the result is true. An empty manifest returns true and never calls the callback.
        /// Blacklisted files count as passing because ValidateHash accepts them without hashing.
        /// </summary>
        public static bool Verify(IntPtr transaction, CommonManifest manifest, string dir, Action<long, long> progressCallback = null)
        {
            var count = 0;
            foreach (var entry in manifest.FileHashes)
            {
                var filename = entry.Key;
                var expectedHash = entry.Value;
                var fullPath = System.IO.Path.Combine(dir, filename);
                if (!ValidateHash(transaction, fullPath, expectedHash))
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"File '{filename}' is missing or invalid.");
                    return false;
                }

                // The count only goes up after a file passes, so the callback never reports the
                // file that failed.
                count++;
                progressCallback?.Invoke(count, manifest.FileHashes.Count);
            }

            return true;
        }

        /// <summary>
        /// A file counts as stale when the previous manifest lists it and the new one does not,
        /// compared case-insensitively, so a rename from "A.dll" to "a.dll" is not treated as
        /// stale. Each stale file is deleted only while its hash still matches the previous
        /// manifest, and failed deletions are logged without stopping the loop.
        /// </summary>
        public static void DeleteStaleFiles(IntPtr transaction, CommonManifest appManifest, CommonManifest previousManifest, string directory)
        {
            var staleFiles = previousManifest.FileNames.Except(appManifest.FileNames, StringComparer.OrdinalIgnoreCase);
            foreach (var staleFile in staleFiles)
            {
                var expectedHash = previousManifest.FileHashes[staleFile];
                var path = System.IO.Path.Combine(directory, staleFile);
                // A file whose hash differs, or whose hash cannot be computed, takes the else
                // branch and stays on disk.
                if (ValidateHash(transaction, path, expectedHash))
                {
                    Lumberjack.Log(Lumberjack.Severity.Debug, $"Deleting stale file '{staleFile}'.");
                    try
                    {
                        Io.UninstallFile(transaction, path);
                    }
                    catch (Io.IoException e)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error deleting stale file '{staleFile}'!  Continuing...\n{e}");
                    }
                }
                else
                {
                    Lumberjack.Log(Lumberjack.Severity.Warning, $"Stale file '{staleFile}' has been modified and won't be deleted.");
                }
            }
        }

        /// <summary>
        /// Copies every manifest file found in fromDirectory to the same relative path under
        /// toDirectory, then removes fromDirectory. It returns false only for a non-core package or
        /// a failed copy. Files copied before a failure stay copied within the transaction.
        /// </summary>
        public static bool Hotswap(IntPtr transaction, CommonManifest manifest, string fromDirectory, string toDirectory)
        {
            // This only works on core apps.
            if (manifest.PackageType != PackageKind.CoreApp)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Attempted to file-level hot-swap a non-core app.");
                return false;
            }

            foreach (var filename in manifest.FileNames)
            {
                var fromPath = System.IO.Path.Combine(fromDirectory, filename);
                var toPath = System.IO.Path.Combine(toDirectory, filename);
                // A listed file missing from the source is skipped silently rather than treated as
                // an error.
                if (Io.PathIsFile(transaction, fromPath))
                {
                    try
                    {
                        Io.InstallTrustedFile(transaction, fromPath, toPath);
                    }
                    catch (Exception e)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error hot-swapping file '{filename}'!\n{e}");
                        return false;
                    }
                }
            }

            // Nuke the old directory.
            try
            {
                // This runs only after every copy has succeeded. A failure here is logged and the
                // method still returns true.
                Io.RecursivelyDeleteDirectory(transaction, fromDirectory, false);
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Best-effort attempt to delete '{fromDirectory}' couldn't be completed.  Continuing.\n{e}");
            }

            return true;
        }

        /// <summary>
        /// Blacklisted names return true without being read. Any other file is hashed and compared
        /// with string ==, which is ordinal and case-sensitive, so a hash written in different
        /// letter case fails. Any exception while hashing, such as an unreadable file, is logged
        /// and yields false.
        /// </summary>
        public static bool ValidateHash(IntPtr? transaction, string filename, string expectedHash)
        {
            if (Constants.IsBlacklistedFile(filename))
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Not validating blacklisted file '{filename}'.");
                return true;
            }

            Lumberjack.Log(Lumberjack.Severity.Spam, $"Validating file '{filename}'.");
            try
            {
                var computedHash = Crypto.ComputeHash(transaction, filename, null);
                return computedHash == expectedHash;
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error validating '{filename}'!\n{e}");
                return false;
            }
        }

        /// <summary>
        /// Asking for the mini form of an AssetBundle writes nothing and still returns true. Any
        /// other request writes the full or mini serialisation, and only a failed write returns
        /// false.
        /// </summary>
        public static bool WriteManifest(IntPtr? transaction, CommonManifest manifest, string filename, bool mini)
        {
            if (mini && manifest.PackageType == PackageKind.AssetBundle)
            {
                return true;
            }

            var str = mini ? ManifestUtil.SerialiseMini(manifest) : ManifestUtil.Serialise(manifest);
            try
            {
                Daybreak.Core.Io.WriteFile(transaction, filename, str);
            }
            catch (Exception ex)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error writing file '{filename}'.\n{ex}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the mini variants, this writes the file for every package kind, AssetBundle
        /// included.
        /// </summary>
        public static bool WriteManifestWithExtra(IntPtr? transaction, CommonManifest manifest, string filename, IDictionary<string, object> extra)
        {
            var str = ManifestUtil.SerialiseWithExtra(manifest, extra);
            try
            {
                Daybreak.Core.Io.WriteFile(transaction, filename, str);
            }
            catch (Exception ex)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error writing file '{filename}'.\n{ex}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes nothing for an AssetBundle and returns true, the same rule WriteManifest applies
        /// when mini is true.
        /// </summary>
        public static bool WriteMiniManifestWithExtra(IntPtr? transaction, CommonManifest manifest, string filename, IDictionary<string, object> extra)
        {
            if (manifest.PackageType == PackageKind.AssetBundle)
            {
                return true;
            }

            var str = ManifestUtil.SerialiseMiniWithExtra(manifest, extra);
            try
            {
                Daybreak.Core.Io.WriteFile(transaction, filename, str);
            }
            catch (Exception ex)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error writing file '{filename}'.\n{ex}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prepares a chunked install without touching installDir. Inside one transaction block it
        /// scans the existing install, then either resumes an existing staging directory or builds
        /// a new one. It then asks the downloader for any missing segments until none are left.
        /// Error.Success means every chunk is now in stagingDir and FinishChunkedPackageInstall can
        /// run.
        /// </summary>
        public static Error InstallChunkedPackage(string applicationCanonicalName, CommonManifest installedManifest, ChunkedPackageInstaller packageInstaller, string stagingDir, string installDir, string tempStagingDir, ChunkedProgressUpdater updater, IChunkDownloader chunkDownloader, OafCancellationHandler oafCancellationHandler, IntPtr? transaction, bool inPlace)
        {
            // Records why cancellation happened. Each handler sets it before cancelling the token,
            // so the OperationCanceledException handlers below return that specific code.
            Error cancelError = Error.Success;
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;
            if (oafCancellationHandler != null)
            {
                // One token serves both scanning and segment receiving, so an IPC cancel or a lost
                // connection stops either phase.
                oafCancellationHandler.CancellationRequested += (object o, EventArgs e) =>
                {
                    cancelError = Error.ErrorCancelRequested;
                    cancellationTokenSource.Cancel();
                };
                oafCancellationHandler.ConnectionLost += (object o, EventArgs e) =>
                {
                    cancelError = Error.ErrorIpcConnectionLost;
                    cancellationTokenSource.Cancel();
                };
            }

            // Feeds the receive loop's progress to the updater as the Composing step. A null
            // updater is ignored.
            void composeArgs(ulong processed, ulong total) { updater?.UpdateInstallProgress(processed, total, ChunkedProgressUpdater.InstallStep.Composing); }
            try
            {
                // Only LibrarianException is caught here and turned into the return code. Any
                // other exception escapes the method.
                TxF.PerformBlockInTransaction(tx =>
                {
                    // Worked cases: a previous install that is not in place gives true; the same
                    // install done in place gives false; a first install with no manifest gives
                    // false.
                    bool trusted = installedManifest != null && !inPlace;
                    try
                    {
                        if (installedManifest != null)
                        {
                            // Runs only when a previous install exists, scanning installDir
                            // against installedManifest before any staging work.
                            packageInstaller.FindExistingWholeFiles(tx, installDir, cancellationToken, installedManifest);
                        }
                        if (Io.PathIsDirectory(null, stagingDir))
                        {
                            // Reuse any existing staging directory
                            Lumberjack.Log(Lumberjack.Severity.Debug, "Reusing existing staging directory");
                            // resume install -- remove stale files
                            packageInstaller.PrepareStagingDirForResume(stagingDir, cancellationToken);
                            // The resume path passes overwrite: true when searching for chunks; a
                            // fresh directory passes false.
                            Lumberjack.Log(Lumberjack.Severity.Debug, "Done checking stale files");
                            // If we are here, we have an existing staging directory, so we can search it for chunks.
                            packageInstaller.FindExistingChunks(stagingDir, installDir, updater, cancellationToken, overwrite: true);
                            // Allocate output files
                            packageInstaller.AllocateAndCopyExistingData(stagingDir, cancellationToken, updater, trusted);
                        }
                        else
                        {
                            // A fresh staging directory has no chunks in it, so without a
                            // downloader nothing could ever fill it.
                            if (chunkDownloader == null)
                            {
                                throw new LibrarianException("Missing existing staging directory and no downloader!", Error.GenericFailure);
                            }

                            // Otherwise, create a new staging directory
                            try
                            {
                                // Everything is built in tempStagingDir and moved to stagingDir
                                // only after allocation succeeds. If a run stops before the move,
                                // stagingDir does not exist and the next run starts fresh instead
                                // of resuming from a half-allocated directory.
                                Io.RecursivelyCreateDirectory(null, tempStagingDir);
                            }
                            catch (Io.IoException e)
                            {
                                throw new LibrarianException($"Unable to create staging directory '{tempStagingDir}'", Error.ErrorAllocatingFiles, e);
                            }

                            // Now that we have a staging directory, we can search it for chunks.
                            packageInstaller.FindExistingChunks(tempStagingDir, installDir, updater, cancellationToken, overwrite: false);
                            // Allocate output files
                            packageInstaller.AllocateAndCopyExistingData(tempStagingDir, cancellationToken, updater, trusted);

                            // Move the staging directory to its final location.
                            try
                            {
                                // Retryable repeats the move on Io.IoException with a limit of 5.
                                // If the last attempt fails, the exception is reported as
                                // ErrorAllocatingFiles.
                                Mixins.Retryable<Io.IoException>(5, () =>
                                {
                                    Io.InstallTrustedFile(tx, tempStagingDir, stagingDir);
                                });
                            }
                            catch (Io.IoException e)
                            {
                                throw new LibrarianException($"Unable to move {tempStagingDir} to {stagingDir}", Error.ErrorAllocatingFiles, e);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Turns a cancelled scan into a LibrarianException carrying the reason
                        // recorded by the handler that fired.
                        throw new LibrarianException("Cancelled while scanning and allocating", cancelError);
                    }

                    return true;
                }, transaction);
            }
            catch (LibrarianException e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error starting chunked install: {e}");
                // The error code from the failed preparation is returned and no download is
                // attempted.
                return e.Error;
            }

            Lumberjack.Log(Lumberjack.Severity.Debug, $"Number of chunks that need to be downloaded: {packageInstaller.OutstandingSegments.Count}.");

            // Now we can download any missing chunks.
            if (chunkDownloader == null)
            {
                // With no downloader, the install can only go on when staging already holds every
                // chunk, for example when resuming a finished download.
                if (packageInstaller.OutstandingSegments.Count > 0)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Need to download chunks, but no downloader available. Chunks missing: {string.Join(",", packageInstaller.OutstandingSegments)}");
                    return Error.ErrorRequestingSegments;
                }

                // intentional fallthrough
            }
            else
            {
                // Each downloaded chunk path is queued for the installer. A download error cancels
                // the shared token with ErrorRequestingSegments as the reason.
                chunkDownloader.DownloadedChunk += (object o, DownloadedChunkEventArgs a) => packageInstaller.AddSegmentToQueue(a.Path);
                chunkDownloader.ErrorDownloadingChunk += (o, a) =>
                {
                    cancelError = Error.ErrorRequestingSegments;
                    cancellationTokenSource.Cancel();
                };

                // Each pass requests whatever is still outstanding. If the receive loop returns
                // Success while segments remain, the next pass requests them again.
                while (packageInstaller.OutstandingSegments.Count > 0)
                {
                    chunkDownloader.RequestChunks(packageInstaller.OutstandingSegmentMap, packageInstaller.TotalDownloadSize);
                    try
                    {
                        Error segErr;
                        // Reads from stagingDir, where the staging directory lives after the move
                        // above. Any error other than Success ends the method with that error.
                        if ((segErr = packageInstaller.SegmentReceiveLoop(stagingDir, cancellationToken, composeArgs, true)) != Error.Success)
                        {
                            return segErr;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return cancelError;
                    }
                }
            }
            // Now we have all the chunks, we can install the package.
            return Error.Success;
        }

        /// <summary>
        /// Finishes what InstallChunkedPackage prepared. In place, it copies staged files into
        /// installDir. Otherwise it moves any old installDir to hotSwapDir and moves stagingDir
        /// onto installDir. Either way it then prunes empty directories, verifies the result,
        /// removes leftover staging and returns finishAction(transaction).
        /// </summary>
        public static Error FinishChunkedPackageInstall(ChunkedPackageInstaller packageInstaller, CommonManifest installedManifest, string stagingDir, string installDir, string hotSwapDir, ChunkedProgressUpdater updater, Func<IntPtr, Error> finishAction, IntPtr transaction, bool inPlace)
        {
            if (inPlace)
            {
                try
                {
                    packageInstaller.InstallFiles(transaction, stagingDir, installDir, (processed, total) => updater?.UpdateInstallProgress(processed, total, ChunkedProgressUpdater.InstallStep.Installing));
                }
                catch (Io.IoException e)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Error installing files from staging.\n{e}");
                    return Error.ErrorInstallingStagingFiles;
                }
            }
            else
            {
                // A directory move gives no per-file progress, so a single 0-of-1 Installing
                // update is sent.
                updater?.UpdateInstallProgress(0, 1, ChunkedProgressUpdater.InstallStep.Installing);
                if (installedManifest != null)
                {
                    // Move previous installation directory to the hotswap directory.
                    if (Io.PathIsDirectory(transaction, installDir))
                    {
                        try
                        {
                            Mixins.Retryable<Io.IoException>(5, () =>
                            {
                                // Runs only when there is a previous manifest and installDir
                                // exists. It clears the target path for the staging move below.
                                Io.InstallTrustedFile(transaction, installDir, hotSwapDir);
                            });
                        }
                        catch (Io.IoException e)
                        {
                            Lumberjack.Log(Lumberjack.Severity.Error, $"Error moving old install directory.\n{e}");
                            return Error.ErrorInstallingStagingFiles;
                        }
                    }

                }

                // Install the staging directory
                try
                {
                    // Uses the same retry limit as the other moves. A final IoException is
                    // returned as ErrorInstallingStagingDirectory.
                    Mixins.Retryable<Io.IoException>(5, () =>
                    {
                        Io.InstallTrustedFile(transaction, stagingDir, installDir);
                    });
                }
                catch (Io.IoException e)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Error installing staging directory.\n{e}");
                    return Error.ErrorInstallingStagingDirectory;
                }
            }

            // Delete any empty directories
            try
            {
                // A failure here is only a warning and does not stop the install.
                Io.RecursivelyDeleteEmptyDirectories(transaction, installDir);
            }
            catch (Io.IoException e)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Error deleting stale directories.\n{e}");
            }

            // Verify the install
            if (!packageInstaller.Verify(transaction, installDir, (processed, total) => updater?.UpdateInstallProgress(processed, total, ChunkedProgressUpdater.InstallStep.Validating)))
            {
                // A failed check returns before staging cleanup and before finishAction, so the
                // finish step runs only on verified contents.
                Lumberjack.Log(Lumberjack.Severity.Error, "Contents do not match after move!");
                return Error.ErrorInvalidPackage;
            }

            // Clean up
            try
            {
                // After a move, stagingDir has become installDir and is normally absent. After an
                // in-place install it still holds the staged files. Cleanup errors are logged and
                // do not fail the install.
                if (Io.PathIsDirectory(transaction, stagingDir))
                {
                    Io.RecursivelyDeleteDirectory(transaction, stagingDir, false);
                }
            }
            catch (Io.IoException e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error cleaning up.\n{e}");
            }

            // Finish the install
            return finishAction(transaction);
        }

        /// <summary>
        /// Verifies the whole source before copying anything, so one bad hash aborts with nothing
        /// installed. The copy then stops at the first failure, and files copied before it remain
        /// in the transaction. Unlike Hotswap, a listed file missing from sourceDir is an error:
        /// Verify rejects it, or for a blacklisted name the copy itself throws.
        /// </summary>
        public static Error InstallZipPackage(IntPtr transaction, CommonManifest manifest, string sourceDir, string installDir)
        {
            // Validate the zip package.
            if (!PackageOperation.Verify(transaction, manifest, sourceDir))
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Invalid package.");
                return Error.ErrorInvalidPackage;
            }

            // Install files
            foreach (var filename in manifest.FileNames)
            {
                var fromPath = System.IO.Path.Combine(sourceDir, filename);
                var toPath = System.IO.Path.Combine(installDir, filename);
                try
                {
                    Io.InstallTrustedFile(transaction, fromPath, toPath);
                }
                catch (Exception e)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Error installing file '{filename}'!\n{e}");
                    return Error.ErrorInstallingPackageContents;
                }
            }

            return Error.Success;
        }
    }
}
