/*
 * Gathers *.log files from the Unreal projects directory that are newer than now minus
 * flags.HoursToRetain hours. All of them go into the one "Diagnostics/UnrealEditor/Logs" folder,
 * with no subfolder per project, so the destination path does not keep the directory each log came
 * from.
 */
using System;

using GarvaVo;

namespace LGLite.Collectors
{
    public class UnrealEditorLogsCollector : BaseCollector
    {
        public override String Description { get { return "Unreal Editor Logs"; } }

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();
            DateTime lastBuildThreshold = DateTime.Now - new TimeSpan(0, flags.HoursToRetain, 0, 0);

            var unrealLogs = SharedUtilities.GetFilesNewerThan(SharedUtilities.GetUnrealProjectsDir(), "*.log", lastBuildThreshold, true);

            foreach (var log in unrealLogs)
            {
                result.AddFile(log.FullName, "Diagnostics/UnrealEditor/Logs");
            }

            return result;
        }
    }
}
