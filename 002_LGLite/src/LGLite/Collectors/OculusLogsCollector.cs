/*
 * Gathers the service's text logs and many app log folders into separate zip folders, mostly
 * limited to files newer than the retention cutoff, and scans the service-style logs for known
 * error lines. Each scanned file goes through ReviewServiceLogs, which tests every line against an
 * ordered pattern table via RegExMatch and records matches in result.Errors under the first
 * matching category, tagged with the file name. All files share one CollectorResult, so error
 * lines from every scanned log build up in one ErrorMap. The digester log is produced only when
 * RunLogDigester is set.
 */
using GarvaVo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace LGLite.Collectors
{
    /// <summary>
    /// Pairs an ErrorMap category with a regular-expression pattern kept as a string. Several pairs
    /// may share one category.
    /// </summary>
    public class ErrorPair
    {
        public ErrorPair(string category, string regex)
        {
            Category = category;
            RegEx = regex;
        }
        public string Category { get; }

        public string RegEx { get; }
    }

    public class OculusLogsCollector : BaseCollector
    {
        public override string Description => "Oculus Software Logs";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            // This is the shared cutoff for every time-filtered query below. With HoursToRetain at
            // 12 it is twelve hours before now.
            DateTime startTime = DateTime.Now - new TimeSpan(0, flags.HoursToRetain, 0, 0);

            // Get service logs
            String serviceLogsDir = SharedUtilities.GetOculusAppDataDir();
            // Server logs are copied but, unlike the Service_ logs below, are never scanned for
            // errors.
            IEnumerable<FileInfo> serviceLogs = SharedUtilities.GetFilesNewerThan(serviceLogsDir, "ServerLog_*.txt", startTime, false);
            foreach (FileInfo f in serviceLogs)
            {
                result.AddFile(f.FullName, "Diagnostics/OculusServerLogs");
            }

            // Get the actual Oculus log files
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "Service_*.txt", startTime, 3))
            {
                // This loop and the other GetFilesNewerThanOrTheLastNLogs loops each pass the
                // folder, a file pattern, the cutoff and a count of 3.
                result.AddFile(f.FullName, "Diagnostics/OculusServiceLogs");
                // The scan runs after the file is added, so a file that fails to read still goes
                // into the zip, only without recorded error lines.
                ReviewServiceLogs(f.FullName, result);
            }

            // Get the guardian boundary files
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "GuardianBoundary_*.txt", startTime, 3))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusGuardianLogs");
                ReviewServiceLogs(f.FullName, result);
            }

            // Get the link client files
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "LinkClient_*.txt", startTime, 3))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusLinkClientLogs");
                ReviewServiceLogs(f.FullName, result);
            }

            // Get the Client command files
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "Client_*.txt", startTime, 3))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusClientLogs");
                ReviewServiceLogs(f.FullName, result);
            }

            // Get the ServiceVision Log files
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "ServiceVision_*.txt", startTime, 3))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusServiceVisionLogs");
                ReviewServiceLogs(f.FullName, result);
            }

            // Get SELDEREX Redir log files
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "SELDEREXRedir_*.txt", startTime, 3))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusSELDEREXRedirLogs");
                ReviewServiceLogs(f.FullName, result);
            }

            // Get Oculus Driver Installer log files
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "OculusDriverInstaller_*.log", startTime, 3))
            {
                // From here on, the driver installer, firmware and performance logs are copied
                // without scanning.
                result.AddFile(f.FullName, "Diagnostics/OculusDriverInstaller");
            }

            // Get fw update service log file
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "RiftFirmLoad2_*.*", startTime, 3))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusFWUpdater");
            }

            // Get SELDEREX metrics service log file
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(serviceLogsDir, "PerfLog_*.json", startTime, 3))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusMetricsLogs");
            }

            // Get Oculus Home App log files
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(LGUtils.GetOculusHomeLogsDir(), "*.txt", startTime, false))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusHomeLogs");
            }

            // Get all logs in all Oculus Worlds app log folders
            foreach (KeyValuePair<string, string> item in LGUtils.GetOculusWorldsLogsDirectories())
            {
                // Each entry maps a short app name to its log folder. A name X sends that folder's
                // recent .log files to a subfolder named X under the worlds logs folder.
                string worldsAppShortName = item.Key;
                string worldsAppLogDir = item.Value;
                foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(worldsAppLogDir, "*.log", startTime, false))
                {
                    result.AddFile(f.FullName, $"Diagnostics/OculusWorldsLogs/{worldsAppShortName}");
                }
            }

            // Get Oculus Dash log files
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(LGUtils.GetOculusDashLogsDir(), $"*.log", startTime, false))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusDashLogs");
            }
            // The second pattern picks up rotated names such as app.log.1. A file matched by both
            // loops is stored once, because Files is keyed by path.
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(LGUtils.GetOculusDashLogsDir(), $"*.log.*", startTime, false))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusDashLogs");
            }


            // Get Oculus Medium log files
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(LGUtils.GetOculusMediumLogsDir(), $"*.txt", startTime, false))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusMediumLogs");
            }
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(LGUtils.GetOculusMediumLogsDir(), "*.log", startTime, false))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusMediumLogs");
            }

            // Get FB Capture Logs
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(LGUtils.GetFBCaptureLogsDir(), $"*.txt", startTime, false))
            {
                result.AddFile(f.FullName, "Diagnostics/FBCaptureLogs");
            }

            // Get Oculus Client Error Logs
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(LGUtils.GetOculusClientErrorLogsDir(), $"*.txt", startTime, false))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusClientErrorLogs");
            }

            // Get the Oculus Remote Desktop logs
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(LGUtils.GetOculusRemoteDesktopLogsDir(), "*.log", startTime, false))
            {
                result.AddFile(f.FullName, "Diagnostics/OculusRemoteDesktopLogs");
            }

            // Get the Oculus Library Base Service log.
            string selderexLibraryBaseServiceLog = LGUtils.GetOculusLibraryBaseServiceLog();
            // This path is added even if the file is absent. ReviewServiceLogs simply returns on a
            // missing file, so no error lines come from it.
            result.AddFile(selderexLibraryBaseServiceLog, "Diagnostics/SELDEREXLibrarianLogs");
            ReviewServiceLogs(selderexLibraryBaseServiceLog, result);

            // Library Service logs
            foreach (FileInfo f in SharedUtilities.GetFilesNewerThan(SharedUtilities.GetOculusAppDataDir(), "SELDEREXLibraryService*.log", DateTime.MinValue, false))
            {
                // DateTime.MinValue disables the age filter, so every matching library service log
                // is taken regardless of its date.
                result.AddFile(f.FullName, "Diagnostics/SELDEREXLibrarianLogs");
                ReviewServiceLogs(f.FullName, result);
            }

            // Get Oculus Librarian log
            string selderexLibrarianLog = Path.Combine(SharedUtilities.GetOculusAppDataDir(), "SELDEREXLibrarian.log");
            // The librarian, fixer and redistributable installer logs are fixed paths, added
            // without existence checks or scanning.
            result.AddFile(selderexLibrarianLog, "Diagnostics/SELDEREXLibrarianLogs");

            // Get Oculus Installer Fixer log
            string fixerLog = Path.Combine(SharedUtilities.GetOculusAppDataDir(), "Fixer.log");
            result.AddFile(fixerLog, "Diagnostics/FixerLog");

            // Get SELDEREX Redistributable Installer log
            string ovrredistLog = LGUtils.GetSELDEREXRedistributableInstallerLog();
            result.AddFile(ovrredistLog, "Diagnostics/SELDEREXRedistributableInstallerLog");

            // Run the report generator and get the generated log
            if (flags.RunLogDigester)
            {
                // Reached only when RunLogDigester is set. The digester gets the same cutoff, and
                // its output file goes to the Diagnostics root of the zip.
                string logDigesterLog = LGUtils.GetOculusLogDigesterLog(startTime);
                result.AddFile(logDigesterLog, "Diagnostics");
            }

            return result;
        }

        /// <summary>
        /// Tests the patterns in array order and returns the category of the first one that matches
        /// anywhere in the line, or an empty string when none match. Matching is case-sensitive and
        /// unanchored, so a line containing both "[OAF ERROR]" and "{!ERROR!}" goes to "2.
        /// OAFError" only, since that pair comes first.
        /// </summary>
        string RegExMatch(ErrorPair[] regExList, string text)
        {
            foreach (ErrorPair error in regExList)
            {
                if (Regex.IsMatch(text, error.RegEx))
                {
                    return error.Category;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads a log line by line and files each matching line in result.Errors. A missing file
        /// or any read error ends the scan quietly and keeps the lines already recorded.
        /// </summary>
        void ReviewServiceLogs(String filePath, CollectorResult result)
        {
            // The table is rebuilt on every call, and its order sets precedence: the specific
            // phrases come first, then the "[OAF ERROR]" pattern, then the generic "{!ERROR!}"
            // marker, so each line lands in one category only. Square brackets are escaped to
            // match literally, and braces that form no quantifier are literal too. [8-9] matches a
            // single 8 or 9, so a WTDG line with "1s: 8.7" matches while one with "1s: 7.9" does
            // not.
            ErrorPair[] RegExList =
            {
                new ErrorPair("1. Known Specific Errors", @"\[KMHeadsetPlugin\] camera streaming failed"),
                new ErrorPair("1. Known Specific Errors", @"IMU samples stopped"),
                new ErrorPair("1. Known Specific Errors", @"EKF Reset after acc freeze"),
                new ErrorPair("1. Known Specific Errors", @"\[KMHealth\] Wireless RX/TX error"),
                new ErrorPair("1. Known Specific Errors", @"\[KMHealth\] USB connection failed"),
                new ErrorPair("1. Known Specific Errors", @"\[KMHealth\] Wireless host error via"),
                new ErrorPair("1. Known Specific Errors", @"Unexpected transfer"),
                new ErrorPair("1. Known Specific Errors", @"Last reboot reason:"),
                new ErrorPair("1. Known Specific Errors", @"{WTDG}:   load avg 1s: [8-9]"),
                new ErrorPair("1. Known Specific Errors", @"{MAIN}: Assert triggered"),
                new ErrorPair("1. Known Specific Errors", @"Exception caught!"),
                new ErrorPair("1. Known Specific Errors", @"Failed to send feature report"),
                new ErrorPair("1. Known Specific Errors", @"we have been in 3DoF for 3 frames"),
                new ErrorPair("1. Known Specific Errors", @"IMU is running ahead of cam by"),
                new ErrorPair("1. Known Specific Errors", @"PauseUntil"),
                new ErrorPair("1. Known Specific Errors", @"timestamp not increasing for frame"),
                new ErrorPair("1. Known Specific Errors", @"pc_hal_haptics_setbuffered"),
                new ErrorPair("2. OAFError", @"\[OAF ERROR\]"),
                new ErrorPair("3. All Service Errors", @"{!ERROR!}")
            };

            // Declared outside the try so the finally block can close it if the StreamReader
            // constructor throws after the file was opened.
            FileStream fileStream = null;
            String line = String.Empty;

            //Review the file here for a number of things:
            try
            {
                // A missing path, such as an absent fixed log, yields no error lines and no
                // exception.
                if (!File.Exists(filePath))
                    return;

                // FileShare.ReadWrite lets the open succeed while the service still has the log
                // open for writing.
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        // Each line is matched on its own, so an error spanning several lines is
                        // recorded only from the line that matches.
                        string error = RegExMatch(RegExList, line);

                        if (error != String.Empty)
                        {
                            string fileName = Path.GetFileName(filePath);
                            // For example, the line "IMU samples stopped" in Service_1.txt is
                            // stored as "[Service_1.txt] IMU samples stopped" under "1. Known
                            // Specific Errors".
                            string formattedLine = $"[{fileName}] {line}";
                            result.Errors.AddError(error, formattedLine);
                        }
                    }
                }
                return;
            }
            catch (Exception)
            {
                // Any exception, such as a sharing conflict or a decoding failure, is swallowed,
                // so one unreadable log does not fail the whole collector.
                return;
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Dispose();
            }
        }
    }
}
