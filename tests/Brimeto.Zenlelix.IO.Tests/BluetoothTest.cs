/*
 * Checks both Bluetooth providers against prepared data. Paired devices come from device names in
 * the registry, joined by address with WMI serial-port rows from the wmi stub. Scanned devices
 * come from the bluetooth stub, which holds one address and name per line. Each test writes its
 * data before discovery, because the base class clears it before every test.
 */
using System.IO;
using System.Linq;
using System.Text;
using Brimeto.Zenlelix.IO.Win32;
using Microsoft.Win32;
using Xunit;

namespace Brimeto.Zenlelix.IO.Tests
{
    public class BluetoothTest : HardwareTest
    {
        /// <summary>
        /// Prefix of a Bluetooth serial port's PNP device ID; the device address and a suffix
        /// follow it in the rows below.
        /// </summary>
        private const string SerialPortProfile = @"BTHENUM\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\7&2A1B&0&";

        [Fact]
        public void PairedDevicesAreReportedWithTheirComPorts()
        {
            // The quote in the last address must reach WMI escaped, or the whole query fails.
            foreach (var (address, name) in new[] { ("001122aabbcc", "Headset"), ("66778899AABB", "Keyboard"), ("AB'CD", "Quoted") })
            {
                // Each address gets its own key, with Name stored as ASCII bytes.
                SetValues(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\services\BTHPORT\Parameters\Devices\" + address,
                    ("Name", Encoding.ASCII.GetBytes(name)));
            }
            // Rows are tab-separated: the WMI class, then properties. COM4 and COM12 both carry
            // 001122AABBCC, so they must merge into one device with two ports. COM1 has no
            // Bluetooth ID, and Keyboard and Quoted have no port, so Single holds.
            File.WriteAllLines(Stub("wmi"), new[]
            {
                "Win32_SerialPort\tDeviceID=COM4\tPNPDeviceID=" + SerialPortProfile + "001122AABBCC_C00000000",
                "Win32_SerialPort\tDeviceID=COM12\tPNPDeviceID=" + SerialPortProfile + "001122AABBCC_C00000001",
                "Win32_SerialPort\tDeviceID=COM1\tPNPDeviceID=ACPI\\PNP0501\\1"
            });

            var device = Discover(new BluetoothProvider(LinkType.BluetoothPaired)).Single();

            // The registry key is written in lowercase, but the address must come back uppercased.
            Assert.Equal(("Headset", "001122AABBCC", true), (device.Name, device.Address, device.IsPaired));
            Assert.Equal(new[] { 4, 12 }, device.Ports.OrderBy(port => port));
            Assert.Same(LinkType.BluetoothPaired, device.LinkType);
        }

        [Fact]
        public void ScanReportsTheDevicesInRange()
        {
            Assert.Empty(Discover(new BluetoothProvider(LinkType.BluetoothScan)));
            // With no stub file the scan finds nothing. Each line holds an address, then a name
            // that may contain spaces. The assert expects file order and uppercased addresses.
            File.WriteAllLines(Stub("bluetooth"), new[] { "a1b2c3d4e5f6 Scanner One", "00000000002A Tag" });

            var devices = Discover(new BluetoothProvider(LinkType.BluetoothScan));

            Assert.Equal(new[] { "Scanner One/A1B2C3D4E5F6", "Tag/00000000002A" }, devices.Select(d => d.Name + "/" + d.Address));
            Assert.All(devices, device => Assert.Same(LinkType.BluetoothScan, device.LinkType));
        }
    }
}
