/*
 * Adds every install log that LGUtils lists, plus the setup log from the app data directory, to
 * one zip folder. The setup log path is added even when the file is absent, and none of these
 * files is time-filtered.
 */
using GarvaVo;
using System.IO;

namespace LGLite.Collectors
{
    public class OculusInstallLogsCollector : BaseCollector
    {
        public override string Description => "Oculus Install Logs";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            foreach (FileInfo f in LGUtils.GetOculusInstallLogs())
            {
                result.AddFile(f.FullName, "Diagnostics/OculusInstallLogs");
            }

            // Make one-off to get OculusSetup.log from the OculusAppData dir, too.
            string oculusSetupLog = Path.Combine(SharedUtilities.GetOculusAppDataDir(), "OculusSetup.log");
            result.AddFile(oculusSetupLog, "Diagnostics/OculusInstallLogs");

            return result;
        }
    }
}
