/*
 * Runs every provider through one DeviceManager and checks that each reported info can be turned
 * back into its typed device by link type. The radio comes from the COM3 registry entry. The Wi-Fi
 * and HaLow entries come from the stub files the base class writes once.
 */
using System.Collections.Generic;
using System.Linq;
using Brimeto.Zenlelix.IO.Win32;
using Microsoft.Win32;
using Xunit;

namespace Brimeto.Zenlelix.IO.Tests
{
    public class DeviceManagerTest : HardwareTest
    {
        [Fact]
        public void DiscoversOnEveryProviderAndHandsBackTheTypedDevice()
        {
            SetValues(Registry.LocalMachine, @"HARDWARE\DEVICEMAP\SERIALCOMM", (@"\Device\Serial0", "COM3"));
            var manager = new DeviceManager();
            var found = new List<IDeviceInfo>();
            manager.DeviceDiscovered += (sender, info) => found.Add(info);

            manager.Discover();

            var radio = found.Single(info => info.LinkType == LinkType.Radio);
            Assert.Equal("Serial-Port", radio.Name);
            Assert.Equal(3, manager.GetDevice(LinkType.Radio, radio).Port);
            // Asking with a link type other than the info's own gives null.
            Assert.Null(manager.GetDevice(LinkType.HaLow, radio));
            Assert.Contains(found, info => info.LinkType == LinkType.Wifi && info.Name == "HomeNet");
            Assert.Contains(found, info => info.LinkType == LinkType.HaLow && info.Name == "Office");
            Assert.Contains(found, info => info.LinkType == LinkType.HaLowModule && info.Name == "EM130");
        }
    }
}
