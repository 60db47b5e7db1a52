/*
 * Takes a one-time snapshot of machine details at construction: the OS name, graphics adapters and
 * anti-virus products read from WMI, and a vendor name. Each WMI query runs in its own try block,
 * so a failure is logged and replaces only that list with "Unknown". Each list is sorted and
 * joined with "; " into a read-only string property.
 */
using Daybreak.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;

namespace Daybreak.Win32
{
    public class MachineMetadata
    {
        public String OS { get; }

        public String GPUs { get; }

        public String AntiVirus { get; }

        public String VendorID { get; }

        public MachineMetadata()
        {
            this.OS = WindowsEnvironment.OSName;

            List<String> videoControllerList;
            try
            {
                var query = new ObjectQuery("SELECT * FROM Win32_VideoController WHERE CurrentBitsPerPixel IS NOT NULL");
                using var searcher = new ManagementObjectSearcher(query);
                using var results = searcher.Get();
                // Keeps only controllers whose Description is a string; null values and other
                // types are dropped by OfType.
                videoControllerList = results.Cast<ManagementBaseObject>().Select((obj) => obj.Properties["Description"].Value).OfType<String>().ToList();
            }
            catch (Exception e)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error, $"Exception reading GPU description.{Environment.NewLine}{e}");
                videoControllerList = new List<String>() { "Unknown" };
            }
            // Sorting makes the joined text independent of WMI enumeration order, so adapters B
            // and A always appear as "A; B".
            videoControllerList.Sort();
            this.GPUs = String.Join("; ", videoControllerList);

            // https://stackoverflow.com/questions/7228587/c-sharp-how-to-determine-what-anti-virus-products-are-active-on-the-host
            List<String> antiVirusList = new List<String>();
            try
            {
                using ManagementObjectSearcher wmiData = new ManagementObjectSearcher(@"\root\SecurityCenter2", "SELECT * FROM AntivirusProduct");
                using ManagementObjectCollection results = wmiData.Get();
                foreach (ManagementObject data in results)
                {
                    // productState is read as text and parsed, so a missing or non-numeric value
                    // throws. The catch then replaces the whole list, including entries already
                    // added.
                    Int32 productState = int.Parse(data["productState"].ToString());

                    // Bit 0x1000 selects Enabled, and a zero low byte selects Up-to-date. For
                    // example, 0x1010 gives Enabled and Out-of-date because its low byte is 0x10.
                    String onAccessEnabled = ((productState & 0x1000) == 0x1000) ? "Enabled" : "Disabled";
                    String signatureUpToDate = ((productState & 0xff) == 0x00) ? "Up-to-date" : "Out-of-date";
                    String antiVirus = $"{data["displayName"]}({productState}, {onAccessEnabled}, {signatureUpToDate})";

                    antiVirusList.Add(antiVirus);
                    Lumberjack.Log(Lumberjack.Severity.Debug, $"Anti-virus found: {antiVirus}");
                }
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception reading AntiVirus info.{Environment.NewLine}{e}");
                antiVirusList = new List<String>() { "Unknown" };
            }
            antiVirusList.Sort();
            this.AntiVirus = String.Join("; ", antiVirusList);

            // Stays empty if the vendor name is null or reading it throws; that exception is
            // swallowed without logging.
            this.VendorID = "";
            try
            {
                String vendorName = Constants.OculusReadyVendorName;
                if (vendorName != null)
                {
                    this.VendorID = vendorName;
                }
            }
            catch (Exception)
            {
            }
        }
    }

}
