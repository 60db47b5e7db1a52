/*
 * Adds the USB summary file whose path LGUtils.GetOculusUSBSummaryInformation returns under
 * "Diagnostics/OculusUSBLogs", but only when that file exists; otherwise the result stays empty.
 */
using System;
using System.IO;

namespace LGLite.Collectors
{
    public class USBInfoCollector : BaseCollector
    {
        public override String Description { get { return "USB Info"; } }

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            var summaryFile = LGUtils.GetOculusUSBSummaryInformation();

            if (File.Exists(summaryFile))
            {
                result.AddFile(summaryFile, "Diagnostics/OculusUSBLogs");
            }

            return result;
        }
    }
}
