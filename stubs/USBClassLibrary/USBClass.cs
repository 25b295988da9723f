// A stand-in for the library USBClassLibrary, which no registry here serves: finds the present
// USB devices with a VID and PID through WMI and reads their COM port names from the registry.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using Microsoft.Win32;

namespace USBClassLibrary
{
    public class USBClass
    {
        public class DeviceProperties
        {
            public string COMPort { get; set; }
        }

        /// <summary>
        /// Fills list with the present devices USB\VID_vid&amp;PID_pid (and &amp;MI_mi). With getCOMPort,
        /// COMPort is the PortName under the device's Device Parameters key when SerialPort lists
        /// it. Returns false when no device is present.
        /// </summary>
        public static bool GetUSBDevice(uint vid, uint pid, ref List<DeviceProperties> list, bool getCOMPort, uint? mi = null)
        {
            string id = string.Format(@"USB\VID_{0:X4}&PID_{1:X4}", vid, pid) + (mi.HasValue ? string.Format("&MI_{0:X2}", mi.Value) : "");
            string[] ports = SerialPort.GetPortNames();
            list.Clear();
            using (var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '" + id.Replace(@"\", @"\\") + @"\\%'"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                {
                    var properties = new DeviceProperties();
                    if (getCOMPort)
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Enum\" + device["DeviceID"] + @"\Device Parameters"))
                        {
                            string port = key?.GetValue("PortName") as string;
                            if (Array.IndexOf(ports, port) >= 0)
                                properties.COMPort = port;
                        }
                    }
                    list.Add(properties);
                }
            }
            return list.Count > 0;
        }
    }
}
