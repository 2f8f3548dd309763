/*
 * Builds the list of serial ports in two passes that share one case-insensitive set of names, so
 * each port appears once. The first pass asks WMI for Plug and Play devices whose caption names a
 * COM port and reads the port name, Bluetooth flag and USB flag from the caption and device ID.
 * The second pass adds any name from SerialPort.GetPortNames that WMI did not report. When both
 * passes see a port, the WMI entry wins. A failure in either pass is logged and keeps whatever was
 * collected before it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using NLog;

namespace PaymentTerminal.Config
{
    public class DiscoveredPortInfo
    {
        public string PortName { get; set; }
        public string Description { get; set; }
        public bool IsBluetooth { get; set; }
        public bool IsUsbCdc { get; set; }

        /// <summary>
        /// Returns the port name alone when the description is empty or equal to it; otherwise
        /// returns the form "COM3 - caption".
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Description) || Description == PortName)
                return PortName;
            return $"{PortName} - {Description}";
        }
    }

    public static class PortDiscoveryHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static List<DiscoveredPortInfo> ScanPorts()
        {
            var list = new List<DiscoveredPortInfo>();
            // OrdinalIgnoreCase makes "com3" and "COM3" count as the same port in both passes.
            var knownPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Query Win32_PnPEntity for devices exposing a COM port
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                {
                    ManagementObjectCollection collection = searcher.Get();
                    foreach (ManagementBaseObject obj in collection)
                    {
                        try
                        {
                            string caption = obj["Caption"]?.ToString() ?? "";
                            string description = obj["Description"]?.ToString() ?? caption;
                            string pnpDeviceId = obj["PNPDeviceID"]?.ToString() ?? "";

                            // LastIndexOf takes the final "(COM", so earlier parentheses in a
                            // caption are ignored. The search for ")" starts from that index, so
                            // it finds the bracket that closes the port name.
                            int comIndex = caption.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
                            if (comIndex >= 0)
                            {
                                int closeParenIndex = caption.IndexOf(")", comIndex, StringComparison.OrdinalIgnoreCase);
                                if (closeParenIndex > comIndex)
                                {
                                    // Takes the text between the brackets. For "Device (COM7)",
                                    // comIndex points at "(" and closeParenIndex at ")", so
                                    // Substring(comIndex + 1, length) gives "COM7".
                                    string portName = caption.Substring(comIndex + 1, closeParenIndex - comIndex - 1).Trim();
                                    // Both flags are keyword tests on the device ID and caption,
                                    // and a device can set both. Any caption or ID containing
                                    // "USB" marks the port as USB.
                                    bool isBluetooth = pnpDeviceId.IndexOf("BTHENUM", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                       caption.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0;
                                    bool isUsb = pnpDeviceId.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                 caption.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0;

                                    // A port already recorded keeps its first entry; later devices
                                    // that report the same port name are dropped.
                                    if (!knownPorts.Contains(portName))
                                    {
                                        knownPorts.Add(portName);
                                        list.Add(new DiscoveredPortInfo
                                        {
                                            PortName = portName,
                                            Description = caption,
                                            IsBluetooth = isBluetooth,
                                            IsUsbCdc = isUsb
                                        });
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "WMI port discovery failed. Falling back to SerialPort.GetPortNames().");
            }

            // Fallback: always query standard serial ports to ensure no system COM ports are missed
            try
            {
                string[] systemPorts = SerialPort.GetPortNames();
                foreach (string sp in systemPorts)
                {
                    // Only names with no matching WMI caption are added here, and these entries
                    // get a generic description and neither flag.
                    if (!knownPorts.Contains(sp))
                    {
                        knownPorts.Add(sp);
                        list.Add(new DiscoveredPortInfo
                        {
                            PortName = sp,
                            Description = $"Serial Port ({sp})",
                            IsBluetooth = false,
                            IsUsbCdc = false
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error scanning standard serial ports.");
            }

            // The list may be empty. WMI entries come first, in enumeration order, followed by the
            // remaining system ports.
            return list;
        }
    }
}
