/*
 * Static helpers that build log and install folder paths, read settings from the Windows registry,
 * filter files by write time, start external processes and dump registry subtrees as text. Most
 * registry and file lookups swallow exceptions and fall back to a default string, an empty list or
 * null, so callers get a value rather than an error. GetOculusInstallationDir feeds the manifest
 * and purchased-apps paths. GetFiles is the single filter behind the newer-than and older-than
 * wrappers and GetMiniDumpFiles.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace GarvaVo
{
    class SharedUtilities
    {
        // Return the main folders that log files are written to
        public static string GetCrashDumpsDir()
        {
            // Ends with a backslash, as do the sibling folder helpers, so file names can be
            // appended directly.
            return Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\CrashDumps\";
        }

        public static string GetOculusAppDataDir()
        {
            return Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\Oculus\";
        }

        public static string GetConfigUtilDir()
        {
            // Uses the roaming ApplicationData folder, unlike the LocalApplicationData helpers
            // around it.
            return Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Oculus VR LLC\";
        }

        public static string GetUnityEditorAppDataDir()
        {
            return Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\Unity\Editor\";
        }

        public static string GetUnityEditorCrashAppDataDir()
        {
            return Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\Temp\Unity\Editor\Crashes\";
        }

        public static string GetUnrealProjectsDir()
        {
            // Personal is the user's Documents folder.
            return Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\Unreal Projects\";
        }

        public static string GetOculusManifestDir()
        {
            // Follows the registry-derived install folder, so it moves whenever the Base value
            // points elsewhere.
            return Path.Combine(GetOculusInstallationDir(), @"Manifests\");
        }

        public static string GetOculusInstallationDir()
        {
            // Fallback kept when the registry key or its Base value cannot be read.
            string Oculus_Parent_Folder_Path = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\Oculus\";

            try
            {
                using Microsoft.Win32.RegistryKey HKLM = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Oculus VR, LLC\Oculus");              //  x64 Windows
                // The key is read under Wow6432Node, the 32-bit registry view as seen from a
                // 64-bit process; a missing key leaves the fallback.
                if (HKLM != null)
                {
                    // A missing Base value makes GetValue return null, so ToString throws and the
                    // catch keeps the fallback. The stored text is used as-is, so whether it ends
                    // in a separator depends on the registry.
                    Oculus_Parent_Folder_Path = HKLM.GetValue("Base").ToString();
                }
            }
            catch (Exception)
            {
            }

            return Oculus_Parent_Folder_Path;
        }

        // Returns 32 or 64 -bit Native System32 Path Regardless of Application Being Executed On
        public static string GetNativeSystemDirectory()
        {
            // Application Context: 64 Bit - System Context: 32 Bit
            string parentPath = System.Environment.SystemDirectory;

            // Application Context: 32 Bit - System Context: 64 Bit
            if (System.IntPtr.Size == 4 && Environment.Is64BitOperatingSystem)
            {
                // A 4-byte IntPtr means a 32-bit process. On 64-bit Windows such a process has
                // System32 redirected to the 32-bit folder, and the sysnative alias reaches the
                // real 64-bit System32.
                parentPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "sysnative");
            }

            return parentPath;
        }

        public static string GetInstalledOculusPurchasedAppsDir()
        {
            // Purchased apps sit two Software levels below the install folder; each subfolder
            // there is one app.
            return Path.Combine(GetOculusInstallationDir(), @"Software\Software");
        }

        public static string GetSPUDDir()
        {
            // One Line Away From What We Need
            return Path.Combine(GetOculusAppDataDir(), @"Spud\");
        }

        public static List<string> GetInstalledAppList()
        {
            List<string> appNameList = new List<string>();
            if (Directory.Exists(GetInstalledOculusPurchasedAppsDir()))
            {
                // Only immediate subfolder names are returned, not full paths; an absent folder
                // gives an empty list.
                var directories = Directory.GetDirectories(GetInstalledOculusPurchasedAppsDir());
                foreach (var directory in directories)
                {
                    if (Directory.Exists(directory))
                    {
                        appNameList.Add(Path.GetFileName(directory));
                    }
                }
            }
            return appNameList;
        }

        public static void FileMarkReadOnly(string filePath)
        {
            if (File.Exists(filePath))
            {
                // The OR keeps the existing attributes and adds ReadOnly; a missing file is
                // skipped without error.
                File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Gathers crash artifacts newer than the cutoff from the Oculus local app-data folder and
        /// all its subfolders. Results are ordered as minidumps first, then deadlock texts, then
        /// exception texts.
        /// </summary>
        public static List<FileInfo> GetMiniDumpFiles(DateTime newerThan)
        {
            List<FileInfo> oFileLists = new List<FileInfo>();

            // mdmp
            oFileLists.AddRange(GetFilesNewerThan(SharedUtilities.GetOculusAppDataDir(), "*.mdmp", newerThan, true));

            // FatalDeadlock Dump Files
            oFileLists.AddRange(GetFilesNewerThan(SharedUtilities.GetOculusAppDataDir(), "Deadlock*.txt", newerThan, true));
            oFileLists.AddRange(GetFilesNewerThan(SharedUtilities.GetOculusAppDataDir(), "Exception*.txt", newerThan, true));

            return oFileLists;
        }

        /// <summary>
        /// Shared filter for the two wrappers below. With olderThan set it keeps files written at
        /// or before the cutoff; otherwise it keeps files written at or after it, so a file stamped
        /// exactly at the cutoff passes both. Example: with a 12:00 cutoff, files written at 11:59
        /// and 12:00 pass the older filter, and 12:00 and 12:01 pass the newer one. A missing
        /// directory gives an empty list.
        /// </summary>
        public static List<FileInfo> GetFiles(string directory, string filePattern, DateTime olderOrNewerThan, bool olderThan, bool recursive = false)
        {
            List<FileInfo> oFileLists = new List<FileInfo>();

            if (Directory.Exists(directory))
            {
                var dir = new DirectoryInfo(directory);
                // Recursive searches include every nested folder, not just one level down.
                var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (var file in dir.GetFiles(filePattern, searchOption))
                {
                    if (olderThan && file.LastWriteTime > olderOrNewerThan) continue;
                    if (!olderThan && file.LastWriteTime < olderOrNewerThan) continue;

                    oFileLists.Add(file);
                }
            }

            return oFileLists;
        }

        public static List<FileInfo> GetFilesNewerThan(string directory, string filePattern, DateTime newerThan, bool recursive = false)
        {
            return GetFiles(directory, filePattern, newerThan, false, recursive);
        }

        public static List<FileInfo> GetFilesOlderThan(string directory, string filePattern, DateTime olderThan, bool recursive = false)
        {
            return GetFiles(directory, filePattern, olderThan, true, recursive);
        }
             
        // Read Windows Registry (RegKey: HKLM\Software\Wow6432Node\Oculus VR, LLC\Oculus\Config)
        public static string GetCurrentReleaseChannel()
        {
            // Returned as an error text when the key is missing or the value cannot be read, so
            // callers get a printable string either way.
            string coreChannel = "[ERR] RegKey 'HKLM\\Software\\Wow6432Node\\Oculus VR, LLC\\Oculus\\Config\\CoreChannel' is not available";
            try
            {
                using Microsoft.Win32.RegistryKey HKLM = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Oculus VR, LLC\Oculus\Config");              //  x64 Windows
                if (HKLM != null)
                {
                    // A missing CoreChannel value makes ToString throw, and the catch keeps the
                    // error text.
                    coreChannel = HKLM.GetValue("CoreChannel").ToString();
                }
            }
            catch (Exception)
            {
                // Do nothing. Use default values if we can't get the default from registry
            }

            return coreChannel;
        }

        public static string GetCurrentPlatformChannel()
        {
            // Default label kept when the key or the Sandbox value is absent.
            string sandbox = "prod (no regkey)";
            try
            {
                using Microsoft.Win32.RegistryKey HKLM = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Oculus VR, LLC\Oculus\Config");              //  x64 Windows
                if (HKLM != null)
                {
                    Object objSandbox = HKLM.GetValue("Sandbox");
                    if (objSandbox != null)
                    {
                        // A value of any non-string registry type becomes null through the as
                        // cast.
                        sandbox = objSandbox as string;
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing. Use default values if we can't get the default from registry
            }

            return sandbox;
        }

        /// <summary>
        /// Runs a program and waits up to the timeout; -1 waits without limit. Returns false when
        /// the start throws, or when the wait times out, in which case the process is killed first.
        /// Calls passing only filename and arguments bind to the public overload below, because C#
        /// prefers a candidate that needs no default arguments. This overload therefore needs at
        /// least three arguments.
        /// </summary>
        protected static bool StartAndWaitOnProcess(string filename, string arguments, string workingDirectory = @"", int iDefaultTimeoutInMS = -1)
        {
            using Process process = new Process();
            process.StartInfo.FileName = filename;

            // An empty or nonexistent working directory leaves the process default in place.
            if (workingDirectory != String.Empty && Directory.Exists(workingDirectory))
            {
                process.StartInfo.WorkingDirectory = workingDirectory;
            }

            process.StartInfo.Arguments = arguments;

            try
            {
                process.Start();
                if (!process.WaitForExit(iDefaultTimeoutInMS))
                {
                    process.Kill();
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hides the window, waits without limit and returns the exit code; a failure to start is
        /// not caught here and reaches the caller.
        /// </summary>
        public static int StartAndWaitOnProcess(string filename, string arguments)
        {
            using Process process = new Process
            {
                StartInfo =
                {
                    FileName = filename,
                    Arguments = arguments,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };
            process.Start();
            process.WaitForExit();
            return process.ExitCode;
        }

        public static bool AutoOpenFile(string fileName)
        {
            string tmpStr;
            // Discards the message from the two-argument form.
            return AutoOpenFile(fileName, out tmpStr);
        }

        /// <summary>
        /// Returns false with an empty message when the path is neither a file nor a folder, and
        /// false with the exception text when starting it throws.
        /// </summary>
        public static bool AutoOpenFile(string fileName, out string outputMessage)
        {
            bool bResult = false;
            outputMessage = String.Empty;

            if (File.Exists(fileName) || Directory.Exists(fileName))
            {
                try
                {
                    Process.Start(fileName);
                    bResult = true;
                }
                catch (Exception ex)
                {
                    outputMessage = ex.Message.ToString();
                }
            }

            return bResult;
        }
        
        /// <summary>
        /// Picks the subfolder with the newest last write time in UTC, not the last access time.
        /// Returns null when the path is missing or has no subfolders. On ties, the first folder in
        /// GetDirectories order wins, because OrderByDescending is stable.
        /// </summary>
        public static DirectoryInfo GetLatestAccessedSubDirectoryInAPath(string path)
        {
            if (!Directory.Exists(path))
            {
                return null;
            }

            // Sub Folders
            var info = new DirectoryInfo(path);
            var dirs = info.GetDirectories();

            // Not Subfolders
            if (dirs == null || dirs.Count() == 0)
            {
                return null;
            }

            // Last Accessed Times
            return dirs.OrderByDescending(d => d.LastWriteTimeUtc).First();
        }

        public static string GetCurrentDateTimeString()
        {
            // Local time in a fixed-width, year-first format, so the strings sort in time order.
            return DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        // Returns List of String Information About Registry Key Values
        public static List<string> GetAllOculusRegistryKeys(Microsoft.Win32.RegistryHive registryHive, Microsoft.Win32.RegistryView registryView, string strPath, bool bSoftwareParentLevel = false)
        {
            // Walks a registry subtree depth-first and emits one line per value as 'hive, view,
            // path, kind, name, value', e.g. 'LocalMachine, Registry64, Software\Vendor, String,
            // Base, Text'. With bSoftwareParentLevel true, the starting key's own values are
            // skipped and only subkeys whose name contains 'oculus' in any case are visited. Every
            // deeper call passes false, so below that level all values and subkeys are listed.
            List<string> oResults = new List<string>();

            string strRegistryHive = registryHive.ToString();
            string strRegistryView = registryView.ToString();

            try
            {
                // Read Parent Folder Key Structure
                using Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(registryHive, registryView);
                using Microsoft.Win32.RegistryKey HKX = baseKey.OpenSubKey(strPath);

                // Key Exists
                // Read Key Under Parents
                if (HKX != null)
                {
                    // No Sub-Keys - This is the Software Group If Flag is Set to True
                    if (bSoftwareParentLevel == false)
                    {
                        string[] valueNames = HKX.GetValueNames();
                        foreach (string name in valueNames)
                        {
                            string value = HKX.GetValue(name).ToString();
                            string valueKind = HKX.GetValueKind(name).ToString();

                            // Registry Key Information Into String Format
                            StringBuilder stringBuilderBuffer = new StringBuilder();
                            stringBuilderBuffer.Append(strRegistryHive);
                            stringBuilderBuffer.Append(", ");
                            stringBuilderBuffer.Append(strRegistryView);
                            stringBuilderBuffer.Append(", ");
                            stringBuilderBuffer.Append(strPath);
                            stringBuilderBuffer.Append(", ");
                            stringBuilderBuffer.Append(valueKind);
                            stringBuilderBuffer.Append(", ");
                            stringBuilderBuffer.Append(name);
                            stringBuilderBuffer.Append(", ");
                            stringBuilderBuffer.Append(value);

                            oResults.Add(stringBuilderBuffer.ToString());
                        }
                    }

                    // --- If SubKeyName == Oculus - Go Deeper and Look At Other Properties ---
                    string[] subKeyNames = HKX.GetSubKeyNames();
                    foreach (string name in subKeyNames)
                    {
                        if (bSoftwareParentLevel == false || name.ToLower().Contains("oculus"))
                        {
                            // The child path is built with a backslash, matching registry path
                            // syntax.
                            oResults.AddRange(GetAllOculusRegistryKeys(registryHive, registryView, (strPath + @"\" + name), false));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Do Nothing
            }

            // Lines gathered before an exception at this level are still returned. Each recursive
            // call catches its own errors, so an unreadable child loses only its own lines.
            return oResults;
        }
    }
}
