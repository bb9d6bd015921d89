/*
 * Finds Bluetooth devices for one of two link types chosen at construction and raises a discovery
 * event for each. For the paired type it lists device entries from the Bluetooth port's registry
 * key. It then asks WMI for serial ports whose PNP device ID contains each address, attaches their
 * COM numbers, and reports only devices that matched a port. For any other link type it forwards
 * every device returned by BluetoothDevicesApi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Brimeto.Zenlelix.IO.Internal;

namespace Brimeto.Zenlelix.IO.Win32
{
    internal class BluetoothProvider : DeviceProviderBase, IDeviceProvider<IBluetoothDevice>
    {
        private readonly LinkType<IBluetoothDevice> _linkType;

        public BluetoothProvider(LinkType<IBluetoothDevice> linkType)
        {
            _linkType = linkType;
        }

        private static IEnumerable<IBluetoothDevice> GetBluetoothDevicesFromReg()
        {
            var devices = new List<IBluetoothDevice>();
            const string regPath = @"SYSTEM\CurrentControlSet\services\BTHPORT\Parameters\Devices";
            // A missing registry key is not an error: an empty list comes back, and the later WMI
            // step returns before querying.
            var rkDevices = Registry.LocalMachine.OpenSubKey(regPath);
            if (rkDevices == null)
            {
                return devices;
            }
            var subKeys = rkDevices.GetSubKeyNames();
            foreach (var subKeyStr in subKeys)
            {
                var subKey = rkDevices.OpenSubKey(subKeyStr);
                if (subKey != null)
                {
                    var name = subKey.GetValue("Name");
                    if (name != null)
                    {
                        // The Name value is read as bytes and decoded as ASCII. The subkey name,
                        // upper-cased, becomes the address that is later matched against the WMI
                        // results.
                        var dev = new BluetoothDevice(Encoding.ASCII.GetString((byte[]) name), subKeyStr.ToUpper(),
                            LinkType.BluetoothPaired);
                        devices.Add(dev);
                    }
                    subKey.Close();
                }
            }
            rkDevices.Close();
            return devices;
        }

        private static string EscapeWql(string value)
        {
            // Doubles backslashes and escapes single quotes so an address can sit inside a quoted
            // WQL string; null passes through as null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private void PopulatePortsUsingWmi(IEnumerable<IBluetoothDevice> list)
        {
            var inStatement = "";
            var devices = list.ToList();
            foreach (var device in devices)
            {
                if (!string.IsNullOrEmpty(inStatement))
                {
                    inStatement += " or";
                }
                // Each device adds one LIKE condition that looks for its address between '&' and
                // '_'. Conditions are joined with 'or', and the first one has no leading 'or'.
                inStatement += " PNPDeviceID like '%&" + EscapeWql(device.Address) + "_%'";
            }
            if (string.IsNullOrEmpty(inStatement))
            {
                return;
            }

            var searcher =
                new ManagementObjectSearcher(
                    new SelectQuery("select DeviceID,PNPDeviceID from Win32_SerialPort where" + inStatement));

            // Note that objects that are further down in the list can contain more than 1 port. To handle this we first create a dict
            // with all blueooth addresses and their port(s). 
            var btPorts = new Dictionary<string, string>(); // eg. {"012345678912": "COM14;COM15"}
            // Pulls the 12-character address out of a device ID: for '...&0123456789AB_C00000000'
            // the match is '&0123456789AB_', which is stripped to '0123456789AB' and used as the
            // dictionary key.
            var getAllBtRegex = new Regex("&\\w{12}_");
            var results = searcher.Get();
            foreach (var serialPort in results)
            {
                var devId = serialPort.GetPropertyValue("PNPDeviceID").ToString();
                var match = getAllBtRegex.Match(devId);
                var addr = match.Value.Replace("&", string.Empty).Replace("_", string.Empty);
                var port = serialPort.GetPropertyValue("DeviceID").ToString();
                if (btPorts.ContainsKey(addr))
                {
                    btPorts[addr] += ";" + port;
                }
                else
                {
                    btPorts.Add(addr, port);
                }
            }
            results.Dispose();
            searcher.Dispose();

            foreach (var device in devices)
            {
                if (btPorts.ContainsKey(device.Address))
                {
                    var ports = btPorts[device.Address].Split(';');
                    // Each 'COMn' entry becomes the integer n, so 'COM14;COM15' adds 14 and 15; an
                    // entry not in that form makes int.Parse throw.
                    foreach (var port in ports.Select(port => int.Parse(port.Replace("COM", ""))).ToList())
                    {
                        device.Ports.Add(port);
                    }
                    if (device.Ports.Any())
                    {
                        // IsPaired is set only here, and only when the device ends up with at
                        // least one port.
                        device.IsPaired = true;
                    }
                    // Devices whose address had no matching serial port row are never reported.
                    OnDiscoverDevice(device);
                }
            }
        }

        private void Discover()
        {
            if (_linkType == LinkType.BluetoothPaired)
            {
                var devices = GetBluetoothDevicesFromReg();
                // we parse only those enumerations that are in the registry
                PopulatePortsUsingWmi(devices);
            }
            else
            {
                foreach (var device in BluetoothDevicesApi.GetBluetoothDevices())
                {
                    OnDiscoverDevice(device);
                }
            }
        }

        public override LinkType LinkType => _linkType;

        protected override void DiscoverInternal()
        {
            Discover();
        }

        public IBluetoothDevice GetDevice(IDeviceInfo info)
        {
            // Narrows the base lookup to the Bluetooth interface; a result of another device type
            // makes the cast throw.
            return (IBluetoothDevice)base.GetDevice(info);
        }
    }
}
