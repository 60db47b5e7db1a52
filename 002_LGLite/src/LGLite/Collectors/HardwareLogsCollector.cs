/*
 * Collects device-related files into one zip folder: four fixed config files and filtered
 * SELDEREX_*.json logs from the app data directory, filtered .spud files from the SPUD directory, and
 * one .etl trace from the system's WMI log folder.
 */
using GarvaVo;
using System;
using System.IO;

namespace LGLite.Collectors
{
    public class HardwareLogsCollector : BaseCollector
    {
        public override string Description => "Oculus Hardware Logs";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            DateTime startTime = DateTime.Now - new TimeSpan(0, flags.HoursToRetain, 0, 0);


            // Get SELDEREX files
            String appDataDir = SharedUtilities.GetOculusAppDataDir();
            String destinationDir = "Diagnostics/OculusHardwareLogs";

            // These four paths, and the trace path below, are recorded whether or not the files
            // exist.
            result.AddFile(Path.Combine(appDataDir, "ProfileDB.json"), destinationDir);
            result.AddFile(Path.Combine(appDataDir, "ConfigUtilSettings.json"), destinationDir);
            result.AddFile(Path.Combine(appDataDir, "NetServer.cfg"), destinationDir);
            result.AddFile(Path.Combine(appDataDir, "DeviceCache.json"), destinationDir);
            
            // Passes the file pattern, the retention cutoff and a count of 3, the same arguments
            // used for the .spud files.
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(appDataDir, "SELDEREX_*.json", startTime, 3))
            {
                result.AddFile(f.FullName, destinationDir);
            }

            // Get SPUD files
            String spudLogsDir = SharedUtilities.GetSPUDDir();
            foreach (FileInfo f in LGUtils.GetFilesNewerThanOrTheLastNLogs(spudLogsDir, "*.spud", startTime, 3))
            {
                result.AddFile(f.FullName, destinationDir);
            }

            // This is a special case: the USB driver trace log from the system log files.
            String ocusbvidLog = Path.Combine(SharedUtilities.GetNativeSystemDirectory(), "LogFiles/WMI/ocusbvid.etl");
            result.AddFile(ocusbvidLog, destinationDir);

            return result;
        }
    }
}
