/*
 * Drives the HaLow access point and module providers against the halow stub written by the base
 * class. It covers discovery, connecting with the default or a supplied key, a wrong key, a
 * missing access point, module commands and the RSSI percentage. Devices are reached through the
 * Discover helper. Some steps call the HaLow singleton directly and retry with SpinWait until it
 * answers Started or Completed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brimeto.HaLowSupport.Types;
using Brimeto.Zenlelix.IO.Win32;
using Brimeto.Zenlelix.IO.Win32.HaLowInternal;
using Xunit;
using AccessPoint = Brimeto.Zenlelix.IO.Win32.HaLowInternal.AccessPoint;

namespace Brimeto.Zenlelix.IO.Tests
{
    public class HaLowTest : HardwareTest
    {
        private static IHaLowDevice AccessPoint(string name)
        {
            // The null check is needed because the provider hands back null for the module's own
            // info.
            return Discover(new HaLowProvider()).Single(device => device?.Name == name);
        }

        private static IHaLowModuleDevice Module()
        {
            // As in DeviceManager, the access point provider has the module report its info first.
            new HaLowProvider();
            return Discover(new HaLowModuleProvider()).Single();
        }

        [Fact]
        public void AccessPointsAndModuleAreFound()
        {
            var devices = Discover(new HaLowProvider());

            // The provider also reports the module, which it does not hand back as an access point.
            Assert.Equal(3, devices.Count);
            // Expected values come from the stub's first ap line: the MAC, channel 46 and the
            // default password field.
            var brimeto = devices.Single(d => d?.Name == "BRIMETO-SX12-307123456");
            Assert.Equal(("<DEFAULT_DEVICE_PASSWORD>", Encryption.AES, 46, "0c:bf:74:00:00:01"), (brimeto.DefaultPassword, brimeto.Encryption, brimeto.Channel, brimeto.MAC));
            // Office's key from the stub is not exposed as a default password, so the property is
            // empty.
            Assert.Equal("", devices.Single(d => d?.Name == "Office").DefaultPassword);
            Assert.Equal("EM130", Module().Name);
        }

        /// <summary>
        /// With no key callback the default password is used; Office comes after another access
        /// point in the module's list.
        /// </summary>
        [Theory]
        [InlineData("BRIMETO-SX12-307123456", null, 46)]
        [InlineData("Office", "office-key", 47)]
        public void ConnectsAndDisconnects(string name, string key, int channel)
        {
            var device = AccessPoint(name);

            // A null callback makes Connect use the default password. The channel then comes from
            // the stub: 46 for BRIMETO and 47 for Office.
            device.Connect(null, key == null ? (Func<string>)null : () => key);
            Assert.Equal(ConnectionState.Connected, device.ConnectionStatus.ConnectionState);
            Assert.Equal(channel, device.ConnectionStatus.Channel);

            device.Disconnect();
            // Disconnect may complete after returning. The loop polls up to 100 × 50 ms, about
            // five seconds, before the final assert.
            for (var i = 0; i < 100 && device.ConnectionStatus.ConnectionState != ConnectionState.Disconnected; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(ConnectionState.Disconnected, device.ConnectionStatus.ConnectionState);
        }

        [Fact]
        public void WrongPasswordIsReportedWhenTheConnectTimesOut()
        {
            var device = AccessPoint("Office");

            Assert.Throws<TimeoutException>(() => device.Connect(null, () => "not-the-key"));

            Assert.Equal(ConnectionState.WrongPassword, device.ConnectionStatus.ConnectionState);
            // The private field is read by its name, so renaming it breaks this check. The
            // rejected key must not be kept.
            Assert.Equal("", typeof(HaLowDevice).GetField("password", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device));
        }

        [Fact]
        public void ConnectToAnAccessPointMissingFromTheListFreesTheModule()
        {
            // The module sees Hidden, but the list leaves out its channel 0.
            Assert.True(SpinWait.SpinUntil(() => HaLow.Instance.Connect("Hidden", SecurityLevel.Wpa2, "not-the-key") == HaLowResponse.Started, 5000));

            // Info completing shows that the failed connect did not leave the module held.
            Assert.True(SpinWait.SpinUntil(() => HaLow.Instance.Info() == HaLowResponse.Completed, 5000));
        }

        [Fact]
        public void ModuleReportsSerialRegionAndChannelAssessment()
        {
            var module = Module();
            Assert.Equal("EM130-000123", module.SerialNumber);

            // Sent while a scan holds the module, the command waits for the scan to end.
            Thread command = null;
            // Runs on status changes during the scan. It starts the command on its own thread and
            // sleeps, so the command arrives while the scan still holds the module.
            void WhileScanning(object sender, HaLow.HaLowStatusEventArgs e)
            {
                command = new Thread(() => module.SetRegulatoryDomain(RegulatoryDomain.NewZealand));
                command.Start();
                Thread.Sleep(500);
            }
            HaLow.Instance.ConnectionStatusChanged += WhileScanning;
            Assert.True(SpinWait.SpinUntil(() => HaLow.Instance.Scan() == HaLowResponse.Completed, 5000));
            HaLow.Instance.ConnectionStatusChanged -= WhileScanning;
            // Join makes sure the command has ended before the region is read.
            command.Join();
            // A fresh discovery runs before Region is read, and again after Reset.
            Discover(new HaLowProvider());
            Assert.Equal("NewZeland", module.Region);

            module.ClearChannelAssessment();
            // Channel 3 matches the stub line cca 3 2 0.10 903500 1: bandwidth 2, usage 0.10,
            // frequency 903500, rank 1.
            var result = module.ClearChannelAssessmentResult.Single(c => c.Channel == 3);
            Assert.Equal((2, 0.10, 903500, 1), (result.Bandwidth, result.ChannelUsage, result.Frequency, result.Rank));

            module.Reset();
            Discover(new HaLowProvider());
            // Reset brings the region back to the stub's country, UnitedStates.
            Assert.Equal("UnitedStates", module.Region);
        }

        [Fact]
        public void RegulatoryDomainsOutsideTheDevicesListAreRefused()
        {
            // Europe is refused by the module and NewZealand by an access point; each throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => Module().SetRegulatoryDomain(RegulatoryDomain.Europe));
            Assert.Throws<ArgumentException>(() => AccessPoint("Office").SetRegulatoryDomain(RegulatoryDomain.NewZealand));
        }

        [Theory]
        [InlineData(-79, 52u)]
        [InlineData(-20, 100u)]
        [InlineData(-120, 0u)]
        public void RssiMapsToAClampedPercentage(int rssi, uint percent)
        {
            // Expected mapping: -79 gives 52, while -20 and -120 clamp to 100 and 0.
            Assert.Equal(percent, new AccessPoint(new ScanData { RSSI = rssi }, null).ConvertRssiToPercent(rssi));
        }
    }
}
