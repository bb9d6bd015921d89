/*
 * Exercises Wi-Fi discovery, connecting, disconnecting and profile generation against the wlan
 * stub from the base class. Network and WaitFor wrap discovery and the polling of a device's
 * state. The profile tests build WlanAvailableNetwork structs directly and check the XML text that
 * ProfileFactory.Generate returns for each security combination and for ad hoc networks.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Brimeto.Zenlelix.IO.Win32;
using Brimeto.Zenlelix.IO.Win32.WifiInternal;
using Xunit;

namespace Brimeto.Zenlelix.IO.Tests
{
    public class WifiTest : HardwareTest
    {
        private static IWifiDevice Network(string name)
        {
            return Discover(new WifiProvider()).Single(device => device.Name == name);
        }

        private static void WaitFor(IWifiDevice device, ConnectionState state)
        {
            // Polls up to 100 × 50 ms, about five seconds. The assert then fails showing the last
            // state seen.
            for (var i = 0; i < 100 && device.ConnectionStatus.ConnectionState != state; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(state, device.ConnectionStatus.ConnectionState);
        }

        [Fact]
        public void NetworksAreFoundWithTheirEncryption()
        {
            var networks = Discover(new WifiProvider());

            // RSNA_PSK with CCMP must be reported as AES, and the open network as None.
            Assert.Equal(new[] { "HomeNet/AES", "OpenCafe/None" }, networks.Select(n => n.Name + "/" + n.Encryption).OrderBy(n => n));
        }

        [Fact]
        public void ConnectsWithTheRightKeyAndDisconnects()
        {
            var network = Network("HomeNet");

            network.Connect(null, () => "home-secret");
            Assert.Equal(ConnectionState.Connected, network.ConnectionStatus.ConnectionState);
            // Channel 6 is the stub's value for HomeNet.
            Assert.Equal(6, network.ConnectionStatus.Channel);
            Assert.NotNull(network.ConnectionStatus.IPAddress);

            var disconnected = new ManualResetEvent(false);
            // The singleton's Disconnected event is checked alongside the device state, which is
            // expected to settle on Idle.
            WiFi.Instance.ConnectionStatusChanged += (sender, e) => { if (e.NewStatus == WiFi.WifiStatus.Disconnected) disconnected.Set(); };
            network.Disconnect();
            WaitFor(network, ConnectionState.Idle);
            Assert.True(disconnected.WaitOne(5000));
        }

        [Fact]
        public void WrongKeyIsReportedAsWrongPassword()
        {
            var network = Network("HomeNet");

            network.Connect(null, () => "not-the-key");

            // Connect does not throw on a wrong key; the state turns to WrongPassword afterwards.
            WaitFor(network, ConnectionState.WrongPassword);
        }

        [Fact]
        public void BssidsCarryTheirChannelsInBothBands()
        {
            var bssids = Network("HomeNet").BSSIDs;

            // Stub frequencies are in kHz: 2437000 is channel 6, 2484000 channel 14, and 5180000
            // channel 36 in the 5 GHz band.
            Assert.Equal(new[] { "0a1b2c3d4e5f/6", "0a1b2c3d4e60/14", "0a1b2c3d4e61/36" }, bssids.Select(b => b.MacAddress + "/" + b.Channel));
        }

        /// <summary>
        /// In the rows, the WPA2 passphrase's &amp; must come out as &amp;amp;. The 64-character
        /// hex key must be sent as networkKey, not passPhrase.
        /// </summary>
        [Theory]
        [InlineData("IEEE80211_Open", "None", "-", "<authentication>open</authentication>|<encryption>none</encryption>", "<sharedKey>")]
        [InlineData("IEEE80211_Open", "WEP", "abcde", "<keyType>networkKey</keyType>|<keyIndex>0</keyIndex>", "<keyType>passPhrase")]
        [InlineData("RSNA_PSK", "CCMP", "pass&word", "WPA2PSK|<encryption>AES</encryption>|<keyType>passPhrase</keyType>|<keyMaterial>pass&amp;word</keyMaterial>", "keyIndex")]
        [InlineData("WPA_PSK", "TKIP", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", "<keyType>networkKey</keyType>", "passPhrase")]
        public void ProfileFollowsTheNetworksSecurity(string auth, string cipher, string key, string expected, string absent)
        {
            // SSIDLength 6 cuts off the trailing zero bytes, so the name is Net<1> and must appear
            // XML-escaped.
            var network = new Wlan.WlanAvailableNetwork
            {
                dot11Ssid = new Wlan.Dot11Ssid { SSID = Encoding.ASCII.GetBytes("Net<1>\0\0\0"), SSIDLength = 6 },
                dot11BssType = Wlan.Dot11BssType.Infrastructure,
                dot11DefaultAuthAlgorithm = (Wlan.Dot11AuthAlgorithm)Enum.Parse(typeof(Wlan.Dot11AuthAlgorithm), auth),
                dot11DefaultCipherAlgorithm = (Wlan.Dot11CipherAlgorithm)Enum.Parse(typeof(Wlan.Dot11CipherAlgorithm), cipher)
            };

            var profile = ProfileFactory.Generate(network, key);

            Assert.Contains("<name>Net&lt;1&gt;</name>", profile);
            Assert.Contains("<connectionType>ESS</connectionType>", profile);
            // Every |-separated part must occur and the absent text must not. For example, an open
            // network has no sharedKey, and WEP uses networkKey with index 0.
            Assert.All(expected.Split('|'), part => Assert.Contains(part, profile));
            Assert.DoesNotContain(absent, profile);
        }

        [Fact]
        public void AdHocProfileConnectsManually()
        {
            var network = new Wlan.WlanAvailableNetwork
            {
                dot11Ssid = new Wlan.Dot11Ssid { SSID = Encoding.ASCII.GetBytes("Peer"), SSIDLength = 4 },
                dot11BssType = Wlan.Dot11BssType.Independent,
                dot11DefaultAuthAlgorithm = Wlan.Dot11AuthAlgorithm.IEEE80211_Open
            };

            var profile = ProfileFactory.Generate(network, null);

            // An Independent BSS type gives IBSS with manual connection mode; a null key is
            // accepted here.
            Assert.Contains("<connectionType>IBSS</connectionType>", profile);
            Assert.Contains("<connectionMode>manual</connectionMode>", profile);
        }
    }
}
