/*
 * Collects Unity Editor crash logs (*.log) and minidumps (*.dmp) from the Unity crash directory
 * when they are newer than the retention window, and files each under a folder named after the
 * crash directory that holds it.
 */
using System;
using System.IO;

using GarvaVo;

namespace LGLite.Collectors
{
    public class UnityEditorCrashesCollector : BaseCollector
    {
        public override String Description { get { return "Unity Editor Crashes"; } }

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();
            // TimeSpan(days, hours, minutes, seconds) gives HoursToRetain hours. With
            // HoursToRetain = 24 at 15:00, files newer than 15:00 on the previous day qualify.
            DateTime crashLogRetentionDateThreshold = DateTime.Now - new TimeSpan(0, flags.HoursToRetain, 0, 0);

            string unityCrashDir = SharedUtilities.GetUnityEditorCrashAppDataDir();

            // Grab all crash log text files
            var crashLogs = SharedUtilities.GetFilesNewerThan(unityCrashDir, "*.log", crashLogRetentionDateThreshold, true);
            foreach (var log in crashLogs)
            {
                // This takes the name of the file's parent directory; for example,
                // .../Crash_A/error.log goes to Diagnostics/UnityEditor/Crashes/Crash_A, so a
                // crash's log and its dump end up together.
                string crashDirName = Path.GetFileName(Path.GetDirectoryName(log.FullName));
                string relativePath = "Diagnostics/UnityEditor/Crashes/" + crashDirName;
                result.AddFile(log.FullName, relativePath);
            }

            // Grab all crash log minidumps
            var crashDumps = SharedUtilities.GetFilesNewerThan(unityCrashDir, "*.dmp", crashLogRetentionDateThreshold, true);
            foreach (var dmp in crashDumps)
            {
                string crashDirName = Path.GetFileName(Path.GetDirectoryName(dmp.FullName));
                string relativePath = "Diagnostics/UnityEditor/Crashes/" + crashDirName;
                result.AddFile(dmp.FullName, relativePath);
            }

            return result;
        }
    }
}
