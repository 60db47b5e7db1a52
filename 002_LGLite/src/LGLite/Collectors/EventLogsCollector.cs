/*
 * Adds the files LGUtils produces for the Application and System event logs from the cutoff
 * onward, then the LocaleMetaData folder of this run's temp directory, all under
 * Diagnostics/EventLogs.
 */
using GarvaVo;
using System;
using System.IO;

namespace LGLite.Collectors
{
    public class EventLogsCollector : BaseCollector
    {
        public override string Description => "Windows Event Logs";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            // A HoursToRetain of 48 gives now minus two days, since TimeSpan accepts hour counts
            // above 23.
            DateTime startTime = DateTime.Now - new TimeSpan(0, flags.HoursToRetain, 0, 0);

            string eventLog = LGUtils.GetEventLogs(startTime, "Application");
            result.AddFile(eventLog, "Diagnostics/EventLogs");

            eventLog = LGUtils.GetEventLogs(startTime, "System");
            result.AddFile(eventLog, "Diagnostics/EventLogs");

            result.AddDirectory(Path.Combine(LGUtils.GetCurrentRunTempDir(), "LocaleMetaData"), "Diagnostics/EventLogs");

            return result;
        }
    }
}
