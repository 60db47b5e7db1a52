/*
 * Records one driver debug text file from the app data directory under the driver logs folder in
 * the zip. The path is recorded whether or not the file exists, and no time filter applies.
 */
using GarvaVo;
using System;
using System.IO;

namespace LGLite.Collectors
{
    public class RealtekLogsCollector : BaseCollector
    {
        public override string Description => "Realtek Logs";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            // Get Realtek driver debug file
            String appDataDir = SharedUtilities.GetOculusAppDataDir();
            String destinationDir = "Diagnostics/RealtekLogs";

            result.AddFile(Path.Combine(appDataDir, "DRV_Debug_Meta.txt"), destinationDir);

            return result;
        }
    }
}
