/*
 * Collects every WMI Plug and Play entity whose DeviceID begins with USB, splits them into an
 * Oculus list and an other list, and writes a text report. EnumerateUSBDevices fills both public
 * lists and records in bLastResult whether the query succeeded. Analyze derives summary counts
 * from the Oculus list. SaveToFile writes a failure note, the analysis, then each device's Print
 * lines through an OculusTestLogger. EnumerateUSBDevices must run first; otherwise both lists are
 * empty and the report shows zero counts with no failure note.
 */
using System;
using System.Linq;
using System.Management;                // Win32_PnPEntity
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GarvaVo
{
    public class OculusUSBHelper
    {
        public List<USBDeviceInfo> usbDevices;
        public List<USBDeviceInfo> oculusUsbDevices;
        /// <summary>
        /// True until an enumeration throws; SaveToFile reads it to decide whether to print the
        /// failure note.
        /// </summary>
        protected bool bLastResult;

        public OculusUSBHelper()
        {
            usbDevices = new List<USBDeviceInfo>();
            oculusUsbDevices = new List<USBDeviceInfo>();
            bLastResult = true;
        }

        public bool EnumerateUSBDevices()
        {
            // Reset on each call so an earlier failure does not carry over. Neither list is
            // cleared, so a repeated call appends the same devices again.
            bLastResult = true;
            try
            {
                // https://msdn.microsoft.com/en-us/library/windows/desktop/aa394353(v=vs.85).aspx
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'"))
                using (var devices = searcher.Get())
                {
                    foreach (var device in devices)
                    {
                        USBDeviceInfo usbDeviceInfo = new USBDeviceInfo((ManagementObject)device);
                        if (usbDeviceInfo.IsOculusDevice)
                        {
                            oculusUsbDevices.Add(usbDeviceInfo);
                        }
                        else
                        {
                            usbDevices.Add(usbDeviceInfo);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Devices added before the exception stay in the lists, so the results can be
                // partial.
                bLastResult = false;
            }

            return bLastResult;
        }

        public List<string> Analyze()
        {
            List<string> oResult = new List<string>();

            // The report's analysis lines are exactly those produced by Analyze_Rule_1.
            oResult.AddRange(Analyze_Rule_1());

            return oResult;
        }

        public void SaveToFile(OculusTestLogger oculusTestLogger)
        {
            if (oculusTestLogger == null)
            {
                Console.WriteLine("Error: OculusTestLogger is NULL in OculusUSBHelper::SaveToFile");
                return;
            }

            // Output Is There Any Issues Found Using WMI Query
            if (bLastResult == false)
            {
                oculusTestLogger.WriteLine("***NOTE: THERE ARE FAILURES WHEN EXTRACTING USB INFORMATION (SELECT * FROM Win32_PnPEntity)***");
                oculusTestLogger.WriteLine("");
            }

            // Generate Analysis Section For Issues
            try
            {
                // Everything below shares one try, so an exception stops the rest of the report
                // without any message.
                var analysisResults = Analyze();
                oculusTestLogger.WriteLine("=====================");
                oculusTestLogger.WriteLine("Analysis Section");
                oculusTestLogger.WriteLine("=====================");
                foreach (string result in analysisResults)
                {
                    oculusTestLogger.WriteLine(result);
                }
                oculusTestLogger.WriteLine("");
                oculusTestLogger.WriteLine("");

                oculusTestLogger.WriteLine("=====================");
                oculusTestLogger.WriteLine("Oculus USB Infomation");
                oculusTestLogger.WriteLine("=====================");
                foreach (USBDeviceInfo usbDeviceInfo in oculusUsbDevices)
                {
                    List<string> formattedTextEntries = usbDeviceInfo.Print();
                    foreach (string entry in formattedTextEntries)
                    {
                        oculusTestLogger.WriteLine(entry);
                    }
                }

                oculusTestLogger.WriteLine("");
                oculusTestLogger.WriteLine("");

                oculusTestLogger.WriteLine("=====================");
                oculusTestLogger.WriteLine("Other USB Infomation");
                oculusTestLogger.WriteLine("=====================");
                foreach (USBDeviceInfo usbDeviceInfo in usbDevices)
                {
                    List<string> formattedTextEntries = usbDeviceInfo.Print();
                    foreach (string entry in formattedTextEntries)
                    {
                        oculusTestLogger.WriteLine(entry);
                    }
                }
            } 
            catch (Exception)
            {
                // Fail to output status
            }
        }

        /// <summary>
        /// Buckets each device in the Oculus list by its Caption or Name: first as a sensor, then
        /// as a camera, otherwise as unsorted when its Caption lacks 'Oculus'. Example: 5 devices,
        /// with 2 sensors (1 on USB 3), 1 camera not on USB 3 and 2 others, one of them captioned
        /// with 'Oculus'. The lines read 5; 2, 1, 1; 1, 0, 1; 4A = 4; 4B = 1.
        /// </summary>
        private List<string> Analyze_Rule_1()
        {
            List<string> oResult = new List<string>();

            int numOfRiftSensorUSBDevices = 0;
            int numOfRiftSensorUSBDevices_USB3PortConnected = 0;

            int numOfCameraUSBDevices = 0;
            int numOfCameraUSBDevices_USB3PortConnected = 0;

            int numOfUnsortedDevicesFromOculus = 0;

            // Get a list of all the USB ports that are connected to the machine
            foreach (USBDeviceInfo usbDeviceInfo in oculusUsbDevices)
            {

                // Case-insensitive; needs 'Rift ' followed later by 'Sensor', so both 'Rift
                // Sensor' and 'rift s sensor' match. This test runs before the camera test, so a
                // name with both words counts only as a sensor.
                if (Regex.IsMatch(usbDeviceInfo.Caption, "Rift .*Sensor", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(usbDeviceInfo.Name, "Rift .*Sensor", RegexOptions.IgnoreCase))
                {
                    numOfRiftSensorUSBDevices++;
                    if (usbDeviceInfo.IsUSB3)
                    {
                        // Oculus Device that has 'Rift Sensor' Cap/Name and connected to USB3 Port
                        numOfRiftSensorUSBDevices_USB3PortConnected++;
                    }
                }
                else if (usbDeviceInfo.Caption.Contains("Camera") || usbDeviceInfo.Name.Contains("Camera"))
                {
                    // Reached only when neither Caption nor Name matched the sensor pattern and
                    // one of them contains 'Camera', case-sensitively.
                    numOfCameraUSBDevices++;
                    if (usbDeviceInfo.IsUSB3)
                    {
                        // Oculus Device that has 'Camera' Cap/Name and connected to USB3 Port
                        numOfCameraUSBDevices_USB3PortConnected++;
                    }
                }
                else
                {
                    // Oculus Device that has no 'Camera' or 'Rift Sensor' in the Cap/Name
                    if (!usbDeviceInfo.Caption.Contains("Oculus"))
                    {
                        // Counted only in this branch, so sensors and cameras never count as
                        // unsorted whatever their caption says; the 'Oculus' check is
                        // case-sensitive.
                        numOfUnsortedDevicesFromOculus++;
                    }
                }

            }

            oResult.Add("   (1) Number of Oculus USB Devices = " + oculusUsbDevices.Count());

            oResult.Add("   (2) Number of Oculus 'Rift Sensor' USB Devices = " + numOfRiftSensorUSBDevices);
            oResult.Add("   (2A) Number of Oculus 'Rift Sensor' USB Devices (USB_3) = " + numOfRiftSensorUSBDevices_USB3PortConnected);
            // Non-USB-3 counts come from subtraction, e.g. 3 sensors with 1 on USB 3 gives 2.
            oResult.Add("   (2B) Number of Oculus 'Rift Sensor' USB Devices (non USB_3) = " + (numOfRiftSensorUSBDevices - numOfRiftSensorUSBDevices_USB3PortConnected));

            oResult.Add("   (3) Number of Oculus 'Camera' USB Devices = " + numOfCameraUSBDevices);
            oResult.Add("   (3A) Number of Oculus 'Camera' USB Devices (USB_3) = " + numOfCameraUSBDevices_USB3PortConnected);
            oResult.Add("   (3B) Number of Oculus 'Camera' USB Devices (non USB_3) = " + (numOfCameraUSBDevices - numOfCameraUSBDevices_USB3PortConnected));

            // Total minus unsorted, so this includes every sensor and camera plus other devices
            // whose Caption contains 'Oculus'.
            oResult.Add("   (4A) Number of Oculus Devices with Manufacturer is set to Oculus = " + (oculusUsbDevices.Count() - numOfUnsortedDevicesFromOculus));

            oResult.Add("   (4B) Number of Oculus Devices without proper manufacturer metadata = " + numOfUnsortedDevicesFromOculus);
            return oResult;
        }
    }
}
