/*
 * Collects serial COM ports that may carry a radio and raises a discovery event for each. It reads
 * the serial device map in the local machine registry and keeps plain serial ports directly. FTDI
 * bus devices are kept only when their port also appears there as a VCP entry. A T10 port named in
 * the current user's settings ends the search early; otherwise the USB enumeration tree is
 * searched recursively for a specific bridge name. On Yuma2 the radio is powered on for the
 * enumeration and switched off again if it was off before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Brimeto.Zenlelix.IO.Internal;

namespace Brimeto.Zenlelix.IO.Win32
{
    internal class RadioProvider : DeviceProviderBase, IDeviceProvider<IRadioDevice>
    {
        static IEnumerable<IRadioDevice> GetRadioDevices()
        {
            bool wasActivated = false;
            // Off Yuma2, wasActivated stays false, so the switch-off call further down also runs
            // there. The native wrapper reports any failure as false rather than throwing.
            if (BrimetoRt71GApi.IsRunningOnYuma2())
            {
                // On Yuma2 all devices are switched off for first enumeration so switch them on
                wasActivated = BrimetoRt71GApi.IsRadioOn();
                if (!wasActivated)
                {
                    BrimetoRt71GApi.ActivateRadio(true);
                    // Give 1 second to power up the USB-Serial-Chip.
                    Thread.Sleep(1000);
                }
            }

            var devices = new List<IRadioDevice>();
            const string regPath = @"HARDWARE\DEVICEMAP\SERIALCOMM";
            var local = Registry.LocalMachine;
            var rkDevices = local?.OpenSubKey(regPath);
            if (rkDevices != null)
            {
                var uartPorts = new List<int>();
                foreach (var valueName in rkDevices.GetValueNames())
                {
                    if (valueName.Contains("VCP"))
                    {
                        // VCP entries are only collected as candidate port numbers (for example
                        // 'COM7' gives 7) to confirm FTDI devices below; they are not reported on
                        // their own.
                        if (!(rkDevices.GetValue(valueName) is string value && value.StartsWith("COM"))) continue;
                        // This ia a "COM Port" from an FTDI Chip
                        uartPorts.Add(Convert.ToInt32(value.Substring(3, value.Length - 3)));
                    }
                    if (valueName.Contains("Serial"))
                    {
                        if (rkDevices.GetValue(valueName) is string value && value.StartsWith("COM"))
                        {
                            // Substring(3, ...) drops the 'COM' prefix, so 'COM3' becomes port 3;
                            // anything non-numeric after it makes Convert.ToInt32 throw.
                            var port = Convert.ToInt32(value.Substring(3, value.Length - 3));
                            devices.Add(new RadioDevice("Serial-Port", port));
                            continue;
                        }
                    }
                }

                // For Yuma1 there is an beter way to identify the correct port
                const string regPathFtdiBus = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";
                var ftdiBus = local.OpenSubKey(regPathFtdiBus);
                var ftdiBusSubKeys = ftdiBus?.GetSubKeyNames();
                if (ftdiBusSubKeys != null)
                {
                    foreach (var subKeyName in ftdiBusSubKeys)
                    {
                        // Only FTDI bus subkeys whose names start with one of these vendor and
                        // product prefixes are examined, and only their '0000' instance is read.
                        if (subKeyName.StartsWith("VID_0403+PID_6001", StringComparison.OrdinalIgnoreCase) || 
                            subKeyName.StartsWith("VID_099E+PID_0310+", StringComparison.OrdinalIgnoreCase) ||
                            subKeyName.StartsWith("VID_099E+PID_0701+", StringComparison.OrdinalIgnoreCase))
                        {
                            var subKey = ftdiBus?.OpenSubKey(subKeyName);
                            if (subKey == null) continue;
                            var instance = subKey.OpenSubKey("0000");
                            var device = CreateDevice(instance, "FriendlyName", "");
                            instance?.Close();
                            subKey.Close();
                            if (device != null)
                            {
                                // A device from the FTDI bus is kept only if its port number was
                                // also listed as a VCP entry in the serial map.
                                if (uartPorts.Contains(device.Port))
                                {
                                    devices.Add(device);
                                }
                            }
                        }
                    }
                }
                ftdiBus?.Close();
                rkDevices.Close();
            }
            if (!wasActivated)
            {
                BrimetoRt71GApi.ActivateRadio(false);
            }

            // Look for T10 radio access
            var t10RadioPort = DiscoverT10RadioPort();
            // Finding a T10 port returns at once, so the USB tree search below is skipped.
            if (t10RadioPort != null)
            {
                devices.Add(t10RadioPort);
                return devices;
            }

            // Look for Yuma2 radio access (legacy)
            if (local != null)
            {
                const string regPathUsb = @"SYSTEM\CurrentControlSet\Enum\USB";
                var key = local.OpenSubKey(regPathUsb);
                var radioPorts = DiscoverAllFriendlyNamesSubKey(key, "FriendlyName", "USB to UART Bridge: Enhanced COM Port");
                devices.AddRange(radioPorts);
                // AddRange runs the lazy search to the end before this Close, which matters
                // because the search reads from this key.
                key.Close();
            }

            return devices;
        }

        private static IRadioDevice DiscoverT10RadioPort()
        {
            // Reads T10PortName from the current user's settings. The text is cut after the last
            // 'COM', so 'COM12' gives '12' and port 12. No 'COM', or nothing after it, gives null.
            var key = Registry.CurrentUser?.OpenSubKey(@"SOFTWARE\Brimeto\RadioLinkLayerSettings");
            if (key?.GetValue("T10PortName") is string str)
            {
                key.Close();
                var position = str.LastIndexOf("COM", StringComparison.Ordinal);
                if (position == -1)
                {
                    return null;
                }
                position += 3; // cut away the 'COM' prefix
                var end = str.Length;
                if (end <= position)
                {
                   return null;
                }
                var port = Convert.ToInt32(str.Substring(position, end - position));
                return new RadioDevice("USB-Radio", port);
            }
            key?.Close();
            return null;
        }
        private static IRadioDevice CreateDevice(RegistryKey key, string name, string filter)
        {
            // A missing key or a non-string value gives null; an empty filter accepts any name.
            if (!(key?.GetValue(name) is string str))
            {
                return null;
            }
            if (filter.Length != 0 && !str.Contains(filter))
            {
                return null;
            }
            // The port sits between the last '(COM' and the last ')'. For example, 'USB Serial
            // Port (COM5)' gives '5' and port 5, while a ')' that comes before that point gives
            // null.
            var position = str.LastIndexOf("(COM", StringComparison.Ordinal);
            if (position == -1)
            {
                return null;
            }
            position += 4; // cut away the (COM ending
            var end = str.LastIndexOf(")", StringComparison.Ordinal);
            if (end < position)
            {
                return null;
            }
            // A device without a string ContainerID value is skipped entirely.
            if (!(key.GetValue("ContainerID") is string containerId))
            {
                return null;
            }
            // A device becomes a switchable 'Yuma-Radio' only when it has the one ContainerID
            // compared below and the code is running on Yuma2. Every other match is reported as a
            // 'USB-Radio'.
            var port = Convert.ToInt32(str.Substring(position, end - position));
            
            // SP-1434 Detect baseboard by ContainerID
            if (containerId.Equals(@"{00000000-0000-0000-ffff-ffffffffffff}")
                && BrimetoRt71GApi.IsRunningOnYuma2())
            {
                return new SwitchableRadioDevice("Yuma-Radio", port); // System dev
            }
            else
            {
                return new RadioDevice("USB-Radio", port); // dongle
            }            
        }

        private static IEnumerable<IRadioDevice> DiscoverAllFriendlyNamesSubKey(RegistryKey key, string name, string filter)
        {
            // The search is depth-first and lazy. The key itself is tested first, then each subkey
            // whose name lacks 'Properties' is searched the same way. A subkey is closed only
            // after all its results have been yielded.
            var device = CreateDevice(key, name, filter);
            if (device != null)
            {
                yield return device;
            }
            foreach (var subKeyStr in key.GetSubKeyNames())
            {
                if (subKeyStr.Contains("Properties")) continue;
                var subKey = key.OpenSubKey(subKeyStr);
                Console.WriteLine(subKey); // workaround for rubbish in memory.
                if (subKey != null)
                {
                    var names = DiscoverAllFriendlyNamesSubKey(subKey, name, filter);
                    foreach (var n in names)
                    {
                        yield return n;
                    }
                    subKey.Close();
                }
            }
        }

        private void Discover()
        {
            // Every device found is raised through OnDiscoverDevice in the order GetRadioDevices
            // produced it.
            var devices = GetRadioDevices();
            foreach (var device in devices)
            {
                OnDiscoverDevice(device);
            }
        }

        public override LinkType LinkType => LinkType.Radio;

        protected override void DiscoverInternal()
        {
            Discover();
        }

        /// <summary>
        /// 'new' hides the base GetDevice, so callers get the radio type only through a
        /// RadioProvider reference; a non-radio result makes the cast throw.
        /// </summary>
        public new IRadioDevice GetDevice(IDeviceInfo info)
        {
            return (IRadioDevice)base.GetDevice(info);
        }
    }
}
