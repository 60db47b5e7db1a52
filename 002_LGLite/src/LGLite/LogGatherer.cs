 /*
  * Gathers diagnostics by running a set of collectors chosen from the flags, waits for them in
  * completion order, and turns their results into one zip. Run is the only entry point: it creates
  * the temp directories, gathers, writes the zip, then removes the temp directories. Collector
  * file lists feed this gather's archive and its source-to-destination map, which together drop
  * duplicate source paths. Collector errors are formatted into a summary log that is archived next
  * to the collected files. Progress is raised after each collector finishes.
  */
 using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Daybreak.Core;
using LGLite.Collectors;
using GarvaVo;
using TaltaNor;

namespace LGLite
{
    public class LogGatherer
    {
        /// <summary>
        /// Per gather; it remembers each source path already queued, and the first destination
        /// given for a path wins.
        /// </summary>
        private Dictionary<string, string> LogsToZipObjectsMap_ = new Dictionary<string, string>();
        /// <summary>
        /// Per gather, so a later gather holds only its own entries; SerializeLogsToZip writes it
        /// out.
        /// </summary>
        private ZipArchive ZipArchive_ = new ZipArchive();
        private Flags flags_;

        public LogGatherer(Flags flags)
        {
            flags_ = flags;
        }

        /// <summary>
        /// Raised on whichever thread runs GatherLogs, once per finished collector, so handlers
        /// that touch UI must marshal to their own thread.
        /// </summary>
        public event EventHandler<LogGathererProgress> ProgressChanged;

        public string Run()
        {
            // The temp directories must exist before gathering, because the summary log is written
            // into the current run's temp dir.
            LGUtils.CreateTempDirectories();
            string filePath;
            try
            {
                GatherLogs();
                filePath = SerializeLogsToZip();
            }
            finally
            {
                // Removal waits until the zip is written, or the run has failed, so any archived
                // file living in the temp dir is still on disk at serialization.
                LGUtils.RemoveTempDirectories();
            }
            return filePath;
        }

        /// <summary>
        ///     Add the log files to the archive, guarded by checking whether the file already exists in the archive
        /// </summary>
        private void AddFileToArchive(string srcPath, string destPath)
        {
            // Files that do not exist are skipped silently, and a source path seen before is not
            // added again, even with a different destination.
            if (File.Exists(srcPath) && !LogsToZipObjectsMap_.ContainsKey(srcPath))
            {
                LogsToZipObjectsMap_.Add(srcPath, destPath);
                ZipArchive_.AddFile(srcPath, destPath, false);
            }
        }

        /// <summary>
        ///     Perform the actual log gathering. This is the main job of this whole executable.
        /// </summary>
        private void GatherLogs()
        {
            // Used only for the log line; a null output name means the zip name is generated
            // later.
            var outputFileNameForDebug = null == flags_.OutputFileName ? "<unspecified>" : flags_.OutputFileName;
            Lumberjack.Log(Lumberjack.Severity.Info,
                "Hours to retain: " + flags_.HoursToRetain
                + ", Exclude Oculus logs " + flags_.ExcludeOculusLogs
                + ", Collect Unity Unreal logs " + flags_.CollectUnityUnrealLogs
                + ", Full Gather: " + flags_.FullGather
                + ", Run log digester: " + flags_.RunLogDigester
                + ", Output file: " + outputFileNameForDebug
                );

            var messagesForAutoAnalysis = new List<string>();

            var collectorsToRun = new List<BaseCollector>();

            // The base set runs unless excluded, engine editor collectors run on request, and a
            // full gather adds two more; the window's defaults give 11 + 3 = 14 collectors.
            if (!flags_.ExcludeOculusLogs)
            {
                collectorsToRun.Add(new OculusLogsCollector());
                collectorsToRun.Add(new HardwareLogsCollector());
                collectorsToRun.Add(new CrashDumpsCollector());
                collectorsToRun.Add(new EventLogsCollector());
                collectorsToRun.Add(new DXDiagCollector());
                collectorsToRun.Add(new OculusInstallLogsCollector());
                collectorsToRun.Add(new USBInfoCollector());
                collectorsToRun.Add(new SystemInfoCollector());
                collectorsToRun.Add(new OculusRegistryKeysCollector());
                collectorsToRun.Add(new CoreAppManifestsCollector());
                collectorsToRun.Add(new RealtekLogsCollector());
            }

            if (flags_.CollectUnityUnrealLogs)
            {
                collectorsToRun.Add(new UnityEditorLogsCollector());
                collectorsToRun.Add(new UnityEditorCrashesCollector());
                collectorsToRun.Add(new UnrealEditorLogsCollector());
            }

            // Run full gather flag behavior
            if (flags_.FullGather)
            {
                collectorsToRun.Add(new MSInfo32Collector());
                collectorsToRun.Add(new InstalledAppsCollector());
            }

            var results = new List<Task<CollectorResult>>();

            var remainingResults = new List<Task<CollectorResult>>();
            // Every collector is started before any wait, so they can run concurrently.
            foreach (var collectorToRun in collectorsToRun)
            {
                remainingResults.Add(collectorToRun.Run(flags_));
            }
            // Each pass waits for any one remaining task and moves it to results, so results end
            // up in completion order, which also sets the order of summary errors and archive
            // additions.
            while (remainingResults.Count > 0)
            {
                var taskArray = remainingResults.ToArray();
                // WaitAny returns an index into the array built from remainingResults, so the same
                // index is valid for RemoveAt on the list.
                var idx = Task.WaitAny(taskArray);
                results.Add(remainingResults[idx]);
                remainingResults.RemoveAt(idx);
                // The +1 in the total leaves one step unreported here; with 14 collectors the last
                // event is 14 of 15, about 93%.
                ProgressChanged?.Invoke(this,
                    new LogGathererProgress(collectorsToRun.Count - remainingResults.Count,
                        collectorsToRun.Count + 1));
            }

            foreach (var t in results)
            {
                // A null result is skipped; a faulted task makes Result throw an
                // AggregateException, which leaves Run before the zip is written.
                if (t.Result == null)
                    continue;

                foreach (var err in t.Result.Errors.Errors)
                {
                    // Each error key becomes a header framed by '=' lines one character longer
                    // than the key, e.g. key "USB" gets "====" above and below, followed by that
                    // key's messages.
                    var firstLine = err.Key;
                    var border = new string('=', firstLine.Length + 1);
                    messagesForAutoAnalysis.Add(border);
                    messagesForAutoAnalysis.Add(firstLine);
                    messagesForAutoAnalysis.Add(border);
                    foreach (var msg in err.Value)
                        messagesForAutoAnalysis.Add(msg);
                }

                foreach (var file in t.Result.Files)
                    AddFileToArchive(file.Key, file.Value);
            }

            // The summary is written even when no collector reported errors.
            SerializeAutoAnalysis(messagesForAutoAnalysis);
        }

        /// <summary>
        ///     Write out the log analysis into a file to be packaged into the zip
        /// </summary>
        private void SerializeAutoAnalysis(List<string> messagesForAutoAnalysis)
        {
            // Any failure creating or writing the summary is swallowed, so the zip is still
            // produced, just without the summary.
            try
            {
                // The timestamp keeps summaries from separate runs distinct; the file sits in the
                // run's temp dir.
                var path = Path.Combine(LGUtils.GetCurrentRunTempDir(),
                    "AutoAnalysis_" + SharedUtilities.GetCurrentDateTimeString() + ".log");
                using (var sw = new StreamWriter(path))
                {
                    sw.WriteLine("=============");
                    sw.WriteLine("LOG ANALYSIS");
                    sw.WriteLine("=============");
                    // An empty list yields the header plus "No Error Found"; otherwise a blank
                    // line separates the header from the error blocks.
                    if (messagesForAutoAnalysis.Count == 0)
                        sw.WriteLine("No Error Found");
                    else
                    {
                        sw.WriteLine("");
                        foreach (var l in messagesForAutoAnalysis)
                            sw.WriteLine(l);
                    }

                    sw.Close();
                }

                // Added only after the writer is disposed, so the file is complete on disk; the
                // empty destination is passed as given.
                AddFileToArchive(path, "");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     Create a zip file with all the previously gathered logs
        /// </summary>
        private string SerializeLogsToZip()
        {
            string fileName;
            // With no output name, the name is built from a fixed base, an optional prefix and the
            // machine name, e.g. prefix "QA" on machine "PC1" gives base_QA_PC1; a null or empty
            // prefix drops that segment.
            if (flags_.OutputFileName == null)
            {
                var fileNameBase = "Oculus_Logs";
                var logGathererFileNamePrefix = LGUtils.GetLogGathererFileNamePrefix();
                fileName = logGathererFileNamePrefix != null && logGathererFileNamePrefix != string.Empty
                    ? fileNameBase + "_" + logGathererFileNamePrefix + "_" + Environment.MachineName
                    : fileNameBase + "_" + Environment.MachineName;
            }
            else
            {
                fileName = flags_.OutputFileName;
                // An explicit name is meant to be used as given, so only this branch turns off
                // timestamp appending.
                ZipArchive_.SetAppendTimestampToFilename(false);
            }

            // The returned path is what Run hands back to callers for upload or display.
            return ZipArchive_.SerializeToDisk(fileName, false, true);
        }
    }
}
