/*
 * Captures one WMI USB device as read-only properties and renders them as report lines. The
 * constructor reads each property through helpers that turn a missing property or null value into
 * an empty string, an empty array or zero. It then walks the related WMI objects to list them and
 * to detect a USB 3 connection. Print formats everything, one line per field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace GarvaVo
{
    public class USBDeviceInfo
    {
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string PnpClass { get; private set; }
        public string Description { get; private set; }
        public string Manufacturer { get; private set; }
        public string ClassGuid { get; private set; }
        public string[] HardwareID { get; private set; }
        public string Status { get; private set; }
        public string Caption { get; private set; }
        public string Name { get; private set; }
        public string SystemName { get; private set; }
        public string Service { get; private set; }
        public uint LastErrorCode { get; private set; }
        public string ErrorDescription { get; private set; }
        public bool IsOculusDevice { get; private set; }
        public bool IsUSB3 { get; private set; }
        public List<string> RelatedDevices { get; private set; }

        public USBDeviceInfo(ManagementObject device)
        {
            // If any step throws, the properties not yet assigned keep their defaults (null
            // strings, false flags), and only a console message records the failure.
            try
            {
                DeviceID = GetStringValue(TryGetPropertyValue(device, "DeviceID"));
                PnpDeviceID = GetStringValue(TryGetPropertyValue(device, "PNPDeviceID"));
                PnpClass = GetStringValue(TryGetPropertyValue(device, "PNPClass"));
                Description = GetStringValue(TryGetPropertyValue(device, "Description"));
                Manufacturer = GetStringValue(TryGetPropertyValue(device, "Manufacturer"));
                ClassGuid = GetStringValue(TryGetPropertyValue(device, "ClassGuid"));
                HardwareID = GetStringArrayValue(TryGetPropertyValue(device, "HardwareID"));
                Status = GetStringValue(TryGetPropertyValue(device, "Status"));
                Caption = GetStringValue(TryGetPropertyValue(device, "Caption"));
                Name = GetStringValue(TryGetPropertyValue(device, "Name"));
                SystemName = GetStringValue(TryGetPropertyValue(device, "SystemName"));
                Service = GetStringValue(TryGetPropertyValue(device, "Service"));
                LastErrorCode = GetUInt32Value(TryGetPropertyValue(device, "LastErrorCode"));
                ErrorDescription = GetStringValue(TryGetPropertyValue(device, "ErrorDescription"));

                IsUSB3 = false;
                RelatedDevices = new List<string>();
                // GetRelated enumerates the WMI objects associated with this device.
                using (var results = device.GetRelated())
                {
                    foreach (ManagementObject result in results)
                    {
                        // Each entry reads as 'DeviceID[Name]', with empty text for any missing
                        // part.
                        string strRelatedDevice = GetStringValue(TryGetPropertyValue(result, "DeviceID")) + "[" + GetStringValue(TryGetPropertyValue(result, "Name")) + "]";
                        if (strRelatedDevice != String.Empty)
                        {
                            RelatedDevices.Add(strRelatedDevice);
                        }

                        // Check If This Oculus Device is connected to USB 3 Port
                        // This will indicate that the device is performing on X2 bandwidth (efficient)
                        if (strRelatedDevice.Contains("USB 3"))
                        {
                            // Set when any related entry's text contains 'USB 3'; once true it
                            // stays true for this device.
                            IsUSB3 = true;
                        }
                    }
                }

                // Classification rests only on the VID_ token inside DeviceID; a device without it
                // counts as non-Oculus.
                IsOculusDevice = DeviceID.Contains("VID_2833");
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message.ToString());
            }

        }

        /// <summary>
        /// GetPropertyValue throws for a property the WMI class does not define; mapping that to
        /// null keeps one absent property from aborting the constructor.
        /// </summary>
        private static object TryGetPropertyValue(ManagementObject device, string propertyName)
        {
            try
            {
                return device.GetPropertyValue(propertyName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetStringValue(object input)
        {
            string valOut = String.Empty;

            if (input != null)
            {
                // A direct cast, so a non-string value throws and is caught by the constructor.
                valOut = (string)input;
            }

            return valOut;
        }

        private static string[] GetStringArrayValue(object input)
        {
            string[] valOut = new string[0];

            if (input != null)
            {
                // A null value gives an empty array, so the loop over HardwareID in Print still
                // runs safely with zero items.
                valOut = (string[])input;
            }

            return valOut;
        }

        private static uint GetUInt32Value(object input)
        {
            uint valOut = 0;

            if (input != null)
            {
                // Unboxing needs the boxed value to be exactly a uint; a missing value reads as 0.
                valOut = (uint)input;
            }

            return valOut;
        }


        /// <summary>
        /// Returns a header line, indented detail lines and a trailing single-space line that
        /// separates devices in the report. Multi-valued fields are joined with '; ' and keep a
        /// trailing separator, e.g. 'HardwareID: A; B; '.
        /// </summary>
        public List<string> Print()
        {
            List<string> oResult = new List<string>();

            oResult.Add("Device ID: " + DeviceID);
            oResult.Add("   Oculus Device: " + IsOculusDevice.ToString());
            oResult.Add("   Connected to USB 3 Port: " + IsUSB3.ToString());
            oResult.Add("   PnP Device ID: " + PnpDeviceID);
            oResult.Add("   PnP Class: " + PnpClass);
            oResult.Add("   Description: " + Description);
            oResult.Add("   Manufacturer: " + Manufacturer);
            oResult.Add("   ClassGuid: " + ClassGuid);
            string strHardwareIds = String.Empty;
            foreach (string hardwareId in HardwareID)
            {
                strHardwareIds += hardwareId + "; ";
            }
            oResult.Add("   HardwareID: " + strHardwareIds);
            string strRelated = String.Empty;
            foreach (string related in RelatedDevices)
            {
                strRelated += related + "; ";
            }
            oResult.Add("   Related: " + strRelated);
            oResult.Add("   Status: " + Status);
            oResult.Add("   Caption: " + Caption);
            oResult.Add("   Name: " + Name);
            oResult.Add("   SystemName: " + SystemName);
            oResult.Add("   Service: " + Service);
            oResult.Add("   Last Error Code: " + LastErrorCode);
            oResult.Add("   Error Description: " + ErrorDescription);
            oResult.Add(" ");

            return oResult;
        }
    }
}
