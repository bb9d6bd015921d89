/*
 * Checks the radio provider's search across the SERIALCOMM device map, the FTDI and USB
 * enumeration keys, a T10 port setting in the user hive, and the switchable bay radio driven by
 * the yuma2 stub. Results are compared as sorted Name:Port strings.
 */
using System.IO;
using System.Linq;
using Brimeto.Zenlelix.IO.Win32;
using Microsoft.Win32;
using Xunit;

namespace Brimeto.Zenlelix.IO.Tests
{
    public class RadioTest : HardwareTest
    {
        private static string[] DiscoverRadios()
        {
            return Discover(new RadioProvider()).Select(radio => radio.Name + ":" + radio.Port).OrderBy(name => name).ToArray();
        }

        private static void FtdiDevice(string key, string friendlyName, string containerId)
        {
            // Writes a FriendlyName ending in (COMn) and a ContainerID under instance 0000.
            SetValues(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\" + key + @"\0000",
                ("FriendlyName", friendlyName), ("ContainerID", containerId));
        }

        [Fact]
        public void FtdiRadiosAreOnlyTakenWithTheirVcpPort()
        {
            // COM5 is a VCP port and COM1 a plain serial port. The A1 entry on COM5 is kept. B2 on
            // COM6 has no VCP port, and the VID_1234 entry is dropped even though it names COM5.
            SetValues(Registry.LocalMachine, @"HARDWARE\DEVICEMAP\SERIALCOMM", (@"\Device\VCP0", "COM5"), (@"\Device\Serial0", "COM1"));
            FtdiDevice("VID_0403+PID_6001+A1", "USB Serial Port (COM5)", Dongle);
            FtdiDevice("VID_0403+PID_6001+B2", "USB Serial Port (COM6)", Dongle);
            FtdiDevice("VID_1234+PID_0001+C3", "Other Serial Port (COM5)", Dongle);

            Assert.Equal(new[] { "Serial-Port:1", "USB-Radio:5" }, DiscoverRadios());
        }

        [Fact]
        public void T10PortEndsTheSearchBeforeTheUsbTree()
        {
            SetValues(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Enum\USB\VID_10C4&PID_EA60\0001",
                ("FriendlyName", "USB to UART Bridge: Enhanced COM Port (COM9)"), ("ContainerID", Dongle));
            // A USB-tree entry with COM9 is found when nothing else names a port.
            Assert.Equal(new[] { "USB-Radio:9" }, DiscoverRadios());

            // Once T10PortName is set, its COM7 wins and the COM9 USB entry is no longer reported.
            SetValues(Registry.CurrentUser, @"SOFTWARE\Brimeto\RadioLinkLayerSettings", ("T10PortName", "USB Radio COM7"));
            Assert.Equal(new[] { "USB-Radio:7" }, DiscoverRadios());
        }

        [Fact]
        public void BayRadioIsSwitchedOnlyForEnumerationAndByTheCaller()
        {
            // The yuma2 file holds the bay radio's switch state: 0 for off, 1 for on.
            File.WriteAllText(Stub("yuma2"), "0");
            SetValues(Registry.LocalMachine, @"HARDWARE\DEVICEMAP\SERIALCOMM", (@"\Device\VCP0", "COM4"));
            FtdiDevice("VID_099E+PID_0310+Y2", "Yuma Radio (COM4)", "{00000000-0000-0000-ffff-ffffffffffff}");

            var radio = Assert.IsAssignableFrom<ISwitchableRadioDevice>(Discover(new RadioProvider()).Single());
            Assert.Equal("Yuma-Radio", radio.Name);
            Assert.False(radio.IsOn);

            radio.IsOn = true;
            Assert.Equal("1", File.ReadAllText(Stub("yuma2")));
            // Enumerating again leaves the radio on, as the caller set it.
            Discover(new RadioProvider());
            Assert.True(radio.IsOn);
        }
    }
}
