/*
 * Gathers diagnostic material for a log bundle: per-user log folders, recent files chosen by age
 * or count, crash dumps, a registry setting, reports from built-in Windows tools, and WMI
 * inventories of processes, drivers, services, startup commands, devices and environment
 * variables. Every run shares one timestamped folder under local application data, fixed when the
 * class is first touched. CreateTempDirectories must run before any helper writes into it, and
 * RemoveTempDirectories deletes it and its parent afterwards. Most helpers swallow errors and
 * return an empty string, list or dictionary instead.
 */
using Microsoft;
using GarvaVo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace LGLite
{
    class LGUtils
    {
        /// <summary>
        /// Computed once by the static initializer, so every helper writing into the run folder
        /// within one process uses the same timestamped name.
        /// </summary>
        private static string LGLiteCurrentTempDir_ = Path.Combine(GetLGLiteTempDir(), "LGLite_" + SharedUtilities.GetCurrentDateTimeString());

        /// <summary>
        /// These folders are reached by stepping up from Local application data with "..", so for
        /// C:\Users\x\AppData\Local the results land in the sibling LocalLow, Local or Roaming
        /// trees.
        /// </summary>
        public static string GetOculusHomeLogsDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\LocalLow\\Oculus\\Home\\logs"); }
        /// <summary>
        /// Returns a map with a single UserDir entry pointing at a folder under Local.
        /// </summary>
        public static Dictionary<string, string> GetOculusWorldsLogsDirectories() {
            return new Dictionary<string, string>() {
                { "UserDir", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\Local\\Oculus\\Home2\\") },
            };
        }

        public static string GetOculusDashLogsDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\LocalLow\\Oculus\\Dash\\log"); }
        public static string GetOculusRemoteDesktopLogsDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\Roaming\\Oculus Remote Desktop"); }
        public static string GetOculusClientErrorLogsDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\Roaming\\Oculus"); }
        public static string GetOculusMediumLogsDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\LocalLow\\Oculus\\Medium\\logs"); }
        public static string GetFBCaptureLogsDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\Local\\FBCapture"); }
        /// <summary>
        /// Unlike the other folder helpers, this path ends in a backslash and is built by
        /// concatenation rather than Path.Combine.
        /// </summary>
        public static string GetLGLiteTempDir() { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\LGLite\\"; }

        public static string GetCurrentRunTempDir() { return LGLiteCurrentTempDir_; }

        /// <summary>
        /// Creates the parent and then the run folder; CreateDirectory does nothing for a folder
        /// that already exists.
        /// </summary>
        public static void CreateTempDirectories()
        {
            Directory.CreateDirectory(GetLGLiteTempDir());
            Directory.CreateDirectory(LGLiteCurrentTempDir_);
        }

        /// <summary>
        /// Deletes recursively, the run folder first and then the whole parent, so leftovers from
        /// earlier runs under the parent go too; a missing folder makes Directory.Delete throw.
        /// </summary>
        public static void RemoveTempDirectories()
        {
            Directory.Delete(GetCurrentRunTempDir(), true);
            Directory.Delete(GetLGLiteTempDir(), true);
        }

        /// <summary>
        /// Copies only when the source exists, and the copy keeps the source's creation and
        /// last-write times, so age checks on the temp copy see the original dates. A missing
        /// source and any swallowed failure both yield an empty string; one such failure is a
        /// destination that already exists, since File.Copy does not overwrite.
        /// </summary>
        public static string CopyFileToTempDirectory(String srcPath, String destFileName)
        {
            try
            {
                if (File.Exists(srcPath))
                {
                    string destPath = Path.Combine(GetCurrentRunTempDir(), destFileName);
                    File.Copy(srcPath, destPath);
                    File.SetCreationTime(destPath, File.GetCreationTime(srcPath));
                    File.SetLastWriteTime(destPath, File.GetLastWriteTime(srcPath));
                    return destPath;
                }
            }
            catch (Exception) { }
            return string.Empty;
        }

        public static string GetLogGathererFileNamePrefix()
        {
            string prefixString = string.Empty;

            try
            {
                // Reads from the 64-bit view of HKEY_CURRENT_USER, even in a 32-bit process.
                string registrySoftwareKey = @"Software\Oculus";
                string registrySubKey = "LogGathererFileNamePrefix";

                using Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
                using Microsoft.Win32.RegistryKey regKey = baseKey.OpenSubKey(registrySoftwareKey);
                // A missing key leaves the prefix empty. A key without the value makes GetValue
                // return null, and the resulting ToString throw lands in the catch, so that case
                // is empty too.
                if(regKey != null)
                    prefixString = regKey.GetValue(registrySubKey).ToString();
            }
            catch (Exception)
            {
                prefixString = string.Empty;
            }

            return prefixString;
        }

        /// <summary>
        /// Sorts the matching files newest first by last write time and keeps the first N; for five
        /// files and N = 3 the three newest come back. A missing directory or any other error
        /// returns an empty list.
        /// </summary>
        public static List<FileInfo> GetTheLastNLogs(string directory, string filePattern, int lastNLogsToShow = 3)
        {
            List<FileInfo> sortedFiles = new List<FileInfo>();

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(directory);
                FileInfo[] fileInfos = dirInfo.GetFiles(filePattern).OrderByDescending(f => f.LastWriteTime).ToArray();
                int fileCount = Math.Min(fileInfos.Count(), lastNLogsToShow);   // Never exceed lastNLogsToShow

                for (int i = 0; i < fileCount; ++i)
                {
                    sortedFiles.Add(fileInfos[i]);
                }
            }
            catch (Exception) { }

            return sortedFiles;
        }

        /// <summary>
        /// Returns whichever list is longer. With ten files newer than the cutoff and N = 3 it
        /// returns the ten; with one it returns the three newest. On a tie the last-N list wins.
        /// </summary>
        public static List<FileInfo> GetFilesNewerThanOrTheLastNLogs(string directory, string filePattern, DateTime newerThan, int lastNLogsToShow = 3)
        {
            // Get all files newer than archiveLogsStartingThisDate
            List<FileInfo> filteredFiles = SharedUtilities.GetFilesNewerThan(directory, filePattern, newerThan);

            // Get at least the last N logs regardless of archiveLogsHoursFromCurrentTime date
            List<FileInfo> lastNFiles = GetTheLastNLogs(directory, filePattern, lastNLogsToShow);

            // Return the list that has more logs
            if (filteredFiles.Count() > lastNFiles.Count())
            {
                return filteredFiles;
            }
            else
            {
                return lastNFiles;
            }
        }

        public static string GetOculusLibraryBaseServiceLog()
        {
            string oculusLibraryServiceLogName = Path.Combine(SharedUtilities.GetOculusInstallationDir(), "SELDEREXLibraryService.log");
            // This destination is already a full path; Path.Combine inside CopyFileToTempDirectory
            // returns a rooted second argument unchanged, so the copy lands exactly here.
            string outputName = Path.Combine(GetCurrentRunTempDir(), "SELDEREXLibraryService-Base.log");
            return CopyFileToTempDirectory(oculusLibraryServiceLogName, outputName);
        }

        public static string GetSELDEREXRedistributableInstallerLog()
        {
            string installLogName = Path.Combine(SharedUtilities.GetOculusInstallationDir(), "SELDEREXRedistributableInstaller.log");
            string outputName = "SELDEREXRedistributableInstaller.log";
            return CopyFileToTempDirectory(installLogName, outputName);
        }

        public static string GetOculusLogDigesterLog(DateTime archiveLogsStartingThisDate)
        {
            string logDigesterPath = Path.Combine(SharedUtilities.GetOculusInstallationDir(), @"Support\oculus-diagnostics\LogDigester.exe");

            try
            {
                if (File.Exists(logDigesterPath))
                {
                    // The run folder is the tool's only argument. The log path is reported only
                    // when StartAndWaitOnProcess returns 0, and the file itself is not checked.
                    if (SharedUtilities.StartAndWaitOnProcess(logDigesterPath, "\"" + GetCurrentRunTempDir() + "\"") == 0)
                    {
                        return Path.Combine(GetCurrentRunTempDir(), "LogDigester.log");
                    }
                }
            }
            catch (Exception) { }

            return string.Empty;
        }

        public static List<FileInfo> GetOculusCrashDumps(DateTime newerThan)
        {
            // Collects six pattern searches across three folders into one list in a fixed order;
            // patterns ending in .dmp* also match longer extensions that start with .dmp.
            List<FileInfo> files = SharedUtilities.GetFilesNewerThan(SharedUtilities.GetCrashDumpsDir(), "Oculus*.dmp*", newerThan);
            files.AddRange(SharedUtilities.GetFilesNewerThan(SharedUtilities.GetCrashDumpsDir(), "SELDEREX*.dmp*", newerThan));
            files.AddRange(SharedUtilities.GetFilesNewerThan(SharedUtilities.GetOculusAppDataDir() + @"\SELDEREXServer", "Exception Minidump*.mdmp*", newerThan));
            files.AddRange(SharedUtilities.GetFilesNewerThan(SharedUtilities.GetOculusAppDataDir() + @"\SELDEREXServer", "*.txt", newerThan));
            files.AddRange(SharedUtilities.GetFilesNewerThan(SharedUtilities.GetOculusAppDataDir() + @"\SELDEREXServerBreakpad", "*.dmp*", newerThan));
            files.AddRange(SharedUtilities.GetFilesNewerThan(SharedUtilities.GetOculusAppDataDir() + @"\SELDEREXServerBreakpad", "*.txt", newerThan));
            return files;
        }

        public static List<FileInfo> GetOculusInstallLogs()
        {
            // Only the top-level files of the one subdirectory chosen under Runtime are listed;
            // when none is chosen, the list is empty.
            DirectoryInfo dirInfo = SharedUtilities.GetLatestAccessedSubDirectoryInAPath(Path.Combine(SharedUtilities.GetOculusAppDataDir(), "Runtime"));
            List<FileInfo> files = new List<FileInfo>();
            if (dirInfo != null)
            {
                foreach (FileInfo file in dirInfo.GetFiles())
                {
                    files.Add(file);
                }
            }
            return files;
        }

        public static List<FileInfo> GetOculusManifestLogs()
        {
            List<FileInfo> files = new List<FileInfo>();
            // The cutoff is the current time rather than an hour-based retention window.
            files.AddRange(SharedUtilities.GetFilesOlderThan(SharedUtilities.GetOculusManifestDir(), "*.*", DateTime.Now, true));
            return files;
        }

        public static string GetOculusUSBSummaryInformation()
        {
            string name = Path.Combine(GetCurrentRunTempDir(), "OculusUsbSummary_" + SharedUtilities.GetCurrentDateTimeString() + ".log");
            OculusTestLogger testLogger = new OculusTestLogger(name, false);
            OculusUSBHelper usbHelper = new OculusUSBHelper();
            // The finally block closes the logger file even when enumeration or saving throws; in
            // that case the exception propagates and no name is returned.
            try
            {
                usbHelper.EnumerateUSBDevices();
                usbHelper.SaveToFile(testLogger);
            }
            finally
            {
                testLogger.CloseFile();
            }
            return name;
        }

        public static List<FileInfo> GetInstalledAppLogs(string strAppName)
        {
            List<FileInfo> outputList = new List<FileInfo>();
            // The two extensions are gathered in separate try blocks, so a failure on .txt still
            // lets .log files be added; both blocks swallow every exception.
            try
            {
                outputList.AddRange(SharedUtilities.GetFilesOlderThan(Path.Combine(SharedUtilities.GetInstalledOculusPurchasedAppsDir(), strAppName), "*.txt", DateTime.Now, true));
            }
            catch
            {

            }

            try
            {
                outputList.AddRange(SharedUtilities.GetFilesOlderThan(Path.Combine(SharedUtilities.GetInstalledOculusPurchasedAppsDir(), strAppName), "*.log", DateTime.Now, true));
            }
            catch
            {

            }
            return outputList;
        }

        public static string GetDXDiagInformation()
        {
            string outFilename = Path.Combine(GetCurrentRunTempDir(), "DXDiag_" + SharedUtilities.GetCurrentDateTimeString() + ".xml");
            // /x writes the report as XML to the given file; the returned path is the intended
            // output whatever the tool's result was.
            string args = "/x \"" + outFilename + "\"";
            SharedUtilities.StartAndWaitOnProcess(Path.Combine(SharedUtilities.GetNativeSystemDirectory(), "dxdiag.exe"), args);
            return outFilename;
        }

        public static string GetEventLogs(DateTime from, string type)
        {
            // The start time is formatted to whole seconds without a zone and placed in an XPath
            // filter on TimeCreated, so only events at or after it are exported.
            string queryDateFormattedString = from.ToString("yyyy-MM-ddTHH:mm:ss");
            string outFilename = Path.Combine(GetCurrentRunTempDir(), "EventLogs_" + type + "_" + SharedUtilities.GetCurrentDateTimeString() + ".evtx");
            // type is the event log name, such as System or Application, passed straight to
            // export-log.
            string args = "export-log " + type + " \"" + outFilename + "\" /q:\"*[System[TimeCreated[@SystemTime>='" + queryDateFormattedString + "']]]\"";

            string wevtutilExe = Path.Combine(SharedUtilities.GetNativeSystemDirectory(), "wevtutil.exe");
            SharedUtilities.StartAndWaitOnProcess(wevtutilExe, args);

            // archive-log must follow export-log because it works on the exported file, adding
            // en-US display information so it can be read on another machine.
            args = "archive-log \"" + outFilename + "\" /l:en-US";
            SharedUtilities.StartAndWaitOnProcess(wevtutilExe, args);

            return outFilename;
        }

        public static string GetMSInfo32Information()
        {
            string outFilename = Path.Combine(GetCurrentRunTempDir(), "MSInfo32_" + SharedUtilities.GetCurrentDateTimeString() + ".nfo");
            // /nfo saves the System Information report to that file.
            string args = "/nfo \"" + outFilename + "\"";
            SharedUtilities.StartAndWaitOnProcess(Path.Combine(SharedUtilities.GetNativeSystemDirectory(), "msinfo32.exe"), args);
            return outFilename;
        }

        public static Dictionary<string, string> GetEnvironmentVariables()
        {
            Dictionary<string, string> environmentVariablesDict = new Dictionary<string, string>();

            try
            {
                // Win32_Environment can list the same name for the system and for each user; Add
                // throws on a repeat, the inner catch drops it, and the first value seen is kept.
                // A null Name or VariableValue throws outside the inner try, which ends the loop
                // with whatever was gathered so far.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Environment");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string name = queryObj.Properties["Name"].Value.ToString();
                    string value = queryObj.Properties["VariableValue"].Value.ToString();

                    try
                    {
                        environmentVariablesDict.Add(name, value);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return environmentVariablesDict;
        }

        public static List<List<String>> GetRunningProcesses()
        {
            List<List<String>> runningProcessesList = new List<List<String>>();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // Each row holds the name, process id and parent process id, all as strings.
                    List<string> processInfo = new List<string>();
                    processInfo.Add(queryObj.Properties["Name"].Value.ToString());
                    processInfo.Add(queryObj.Properties["ProcessId"].Value.ToString());
                    processInfo.Add(queryObj.Properties["ParentProcessId"].Value.ToString());
                    runningProcessesList.Add(processInfo);
                }
            }
            catch (Exception) { }

            return runningProcessesList;
        }

        public static List<List<String>> GetSystemDrivers()
        {
            List<List<String>> systemDriversList = new List<List<String>>();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SystemDriver");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // Row order is name, description, path, state, status. Convert.ToString turns
                    // a null into an empty string, while a null Name or State throws and ends the
                    // listing with the rows gathered so far.
                    List<string> systemDriverInfo = new List<string>();
                    systemDriverInfo.Add(queryObj.Properties["Name"].Value.ToString());
                    systemDriverInfo.Add(Convert.ToString(queryObj.Properties["Description"].Value));
                    systemDriverInfo.Add(Convert.ToString(queryObj.Properties["PathName"].Value));
                    systemDriverInfo.Add(queryObj.Properties["State"].Value.ToString());
                    systemDriverInfo.Add(Convert.ToString(queryObj.Properties["Status"].Value));
                    systemDriversList.Add(systemDriverInfo);
                }
            }
            catch (Exception) { }

            return systemDriversList;
        }

        public static List<List<String>> GetServices()
        {
            List<List<String>> servicesList = new List<List<String>>();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // Row order is display name, service name, state, path; only PathName
                    // tolerates a null.
                    List<string> servicesInfo = new List<string>();
                    servicesInfo.Add(queryObj.Properties["DisplayName"].Value.ToString());
                    servicesInfo.Add(queryObj.Properties["Name"].Value.ToString());
                    servicesInfo.Add(queryObj.Properties["State"].Value.ToString());
                    servicesInfo.Add(Convert.ToString(queryObj.Properties["PathName"].Value));
                    servicesList.Add(servicesInfo);
                }
            }
            catch (Exception) { }

            return servicesList;
        }

        public static Dictionary<string, string> GetStartupPrograms()
        {
            Dictionary<string, string> startupProgramsDict = new Dictionary<string, string>();

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_StartupCommand");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // Startup command names can repeat, and only the first command seen for a name
                    // is kept.
                    string name = queryObj.Properties["Name"].Value.ToString();
                    string value = queryObj.Properties["Command"].Value.ToString();

                    try
                    {
                        startupProgramsDict.Add(name, value);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return startupProgramsDict;
        }

        public static Dictionary<string, List<List<String>>> GetPnPDevices()
        {
            // Both keys exist even when the query fails, so callers can index good and bad without
            // checking.
            Dictionary<string, List<List<String>>> pnpDevicesDict = new Dictionary<string, List<List<String>>>();
            pnpDevicesDict["good"] = new List<List<String>>();
            pnpDevicesDict["bad"] = new List<List<String>>();

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // name
                    List<string> pnpDriverInfo = new List<string>();
                    pnpDriverInfo.Add(Convert.ToString(queryObj.Properties["Name"].Value));
                    pnpDriverInfo.Add(queryObj.Properties["PNPDeviceID"].Value.ToString());

                    // status; a null one is read as empty, so it becomes UNKNOWN
                    string statusStr = Convert.ToString(queryObj.Properties["Status"].Value);
                    if (statusStr == string.Empty)
                    {
                        statusStr = "UNKNOWN";
                    }
                    pnpDriverInfo.Add(statusStr);

                    // Only the exact status OK counts as good; UNKNOWN, Error or any other text
                    // goes to bad.
                    if (statusStr == "OK")
                    {
                        pnpDevicesDict["good"].Add(pnpDriverInfo);
                    }
                    else
                    {
                        pnpDevicesDict["bad"].Add(pnpDriverInfo);
                    }
                }
            }
            catch (Exception) { }

            return pnpDevicesDict;
        }

        public static List<Dictionary<string, string>> GetAudioDevices()
        {
            List<Dictionary<string, string>> audioDevicesList = new List<Dictionary<string, string>>();

            try
            {
                ManagementObjectSearcher moSearch = new ManagementObjectSearcher("SELECT * FROM Win32_SoundDevice");
                foreach (ManagementObject queryObj in moSearch.Get())
                {
                    Dictionary<string, string> audioInfo = new Dictionary<string, string>();
                    // Every non-null property is copied under its WMI name, so each device's
                    // dictionary can hold a different set of keys.
                    foreach (var prop in queryObj.Properties)
                    {
                        if (prop.Value != null)
                        {
                            audioInfo.Add(prop.Name, prop.Value.ToString());
                        }
                    }
                    audioDevicesList.Add(audioInfo);
                }
            }
            catch (Exception) { }

            return audioDevicesList;
        }
    }
}
