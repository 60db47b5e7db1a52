/*
 * Lists the registry keys that SharedUtilities finds under Software in both hives and both
 * registry views. It writes them one per line to a timestamped log in this run's temp folder and
 * adds that log to the zip.
 */
using GarvaVo;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;

namespace LGLite.Collectors
{
    public class OculusRegistryKeysCollector : BaseCollector
    {
        public override string Description => "Oculus Registry Keys";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            string oVendorSubPath = "Software";
            List<string> oculusKeys = new List<string>();
            // The order is CurrentUser 32-bit, LocalMachine 64-bit, LocalMachine 32-bit, then
            // CurrentUser 64-bit, and the log keeps that order. Keys seen in several views are not
            // merged.
            oculusKeys.AddRange(SharedUtilities.GetAllOculusRegistryKeys(RegistryHive.CurrentUser, RegistryView.Registry32, oVendorSubPath, true));
            oculusKeys.AddRange(SharedUtilities.GetAllOculusRegistryKeys(RegistryHive.LocalMachine, RegistryView.Registry64, oVendorSubPath, true));
            oculusKeys.AddRange(SharedUtilities.GetAllOculusRegistryKeys(RegistryHive.LocalMachine, RegistryView.Registry32, oVendorSubPath, true));
            oculusKeys.AddRange(SharedUtilities.GetAllOculusRegistryKeys(RegistryHive.CurrentUser, RegistryView.Registry64, oVendorSubPath, true));

            // Write to temp log file.
            string regKeyLogFile = Path.Combine(LGUtils.GetCurrentRunTempDir(), "OculusRegistryKey_" + SharedUtilities.GetCurrentDateTimeString() + ".log");
            // StreamWriter creates or overwrites the file. If writing fails, the exception aborts
            // the collector before anything is added.
            using (StreamWriter stream = new StreamWriter(regKeyLogFile))
            {
                foreach (string key in oculusKeys)
                {
                    stream.WriteLine(key);
                }
                stream.Close();
            }

            if (File.Exists(regKeyLogFile))
            {
                result.AddFile(regKeyLogFile, "Diagnostics/OculusRegistryLogs");
            }

            return result;
        }
    }
}
