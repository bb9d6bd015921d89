// Stand-in for the Windows WLAN service, which these machines lack. Its wireless interfaces and
// the networks they see are read from the text file named by ZENLELIX_WLAN, one entry per line:
//   interface <name> <OS network interface or -> <description>
//   network <ssid> <signal quality> <Dot11BssType> <Dot11AuthAlgorithm> <Dot11CipherAlgorithm> <channel> <key or ->
//   bss <bssid as 12 hex digits> <centre frequency in kHz> <link quality>
// A network belongs to the interface above it, a bss line to the network above it. Without that
// file there is no wireless interface. Notifications are raised on a worker thread, as the
// service raises them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Brimeto.Zenlelix.IO.Win32.WifiInternal
{
    internal class WlanClient
    {
        public delegate void WlanNotificationEventHandler(Wlan.WlanNotificationData notifyData);

        public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);

        public event WlanNotificationEventHandler WlanNotification;

        public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

        private static IEnumerable<string[]> ReadFile()
        {
            var path = Environment.GetEnvironmentVariable("ZENLELIX_WLAN");
            if (path == null || !File.Exists(path))
            {
                return new string[0][];
            }
            return File.ReadAllLines(path).Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 1);
        }

        public WlanInterface[] GetInterfaces()
        {
            return ReadFile().Where(fields => fields[0] == "interface").Select(fields => new WlanInterface(this, fields)).ToArray();
        }

        internal class WlanInterface
        {
            private readonly WlanClient _client;
            private readonly string _name;
            private readonly string _osInterfaceName;
            private readonly Dictionary<string, string> _profiles = new Dictionary<string, string>();
            private string _connectedSsid;

            internal WlanInterface(WlanClient client, string[] fields)
            {
                _client = client;
                _name = fields[1];
                _osInterfaceName = fields.Length > 2 ? fields[2] : "-";
                InterfaceDescription = string.Join(" ", fields.Skip(3));
            }

            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            public string InterfaceDescription { get; }

            /// <summary>
            /// The operating system's interface that carries this one's addresses and byte counts.
            /// </summary>
            public NetworkInterface NetworkInterface =>
                NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == _osInterfaceName);

            /// <summary>
            /// The channel of the connected network, 0 when not connected.
            /// </summary>
            public int Channel => _connectedSsid == null ? 0 : ReadNetworks().Where(n => n.Key[1] == _connectedSsid).Select(n => int.Parse(n.Key[6])).FirstOrDefault();

            private List<KeyValuePair<string[], List<string[]>>> ReadNetworks()
            {
                var networks = new List<KeyValuePair<string[], List<string[]>>>();
                string owner = null;
                foreach (var fields in ReadFile())
                {
                    if (fields[0] == "interface")
                    {
                        owner = fields[1];
                    }
                    else if (owner == _name && fields[0] == "network" && fields.Length > 7)
                    {
                        networks.Add(new KeyValuePair<string[], List<string[]>>(fields, new List<string[]>()));
                    }
                    else if (owner == _name && fields[0] == "bss" && networks.Count > 0)
                    {
                        networks.Last().Value.Add(fields);
                    }
                }
                return networks;
            }

            public int Scan()
            {
                // Raised synchronously before Scan returns and always as ScanComplete, whereas the
                // WLAN service scans asynchronously and later reports scan complete or scan
                // failure from its own thread.
                Raise(Wlan.WlanNotificationCodeAcm.ScanComplete, null);
                return 0;
            }

            /// <summary>
            /// flags is ignored here. In the WLAN API it chooses whether all ad hoc profiles and
            /// manually set hidden-network profiles are also listed.
            /// </summary>
            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                return ReadNetworks().Select(n => new Wlan.WlanAvailableNetwork
                {
                    dot11Ssid = new Wlan.Dot11Ssid { SSID = Encoding.UTF8.GetBytes(n.Key[1]), SSIDLength = (uint)Encoding.UTF8.GetByteCount(n.Key[1]) },
                    wlanSignalQuality = uint.Parse(n.Key[2]),
                    dot11BssType = (Wlan.Dot11BssType)Enum.Parse(typeof(Wlan.Dot11BssType), n.Key[3]),
                    dot11DefaultAuthAlgorithm = (Wlan.Dot11AuthAlgorithm)Enum.Parse(typeof(Wlan.Dot11AuthAlgorithm), n.Key[4]),
                    dot11DefaultCipherAlgorithm = (Wlan.Dot11CipherAlgorithm)Enum.Parse(typeof(Wlan.Dot11CipherAlgorithm), n.Key[5]),
                    flags = n.Key[1] == _connectedSsid ? Wlan.WlanAvailableNetworkFlags.Connected : 0
                }).ToArray();
            }

            public Wlan.WlanBssEntry[] GetNetworkBssList(Wlan.Dot11Ssid ssid)
            {
                var name = Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
                return ReadNetworks().Where(n => n.Key[1] == name).SelectMany(n => n.Value).Select(bss => new Wlan.WlanBssEntry
                {
                    dot11Bssid = Enumerable.Range(0, bss[1].Length / 2).Select(i => Convert.ToByte(bss[1].Substring(2 * i, 2), 16)).ToArray(),
                    chCenterFrequency = uint.Parse(bss[2]),
                    linkQuality = uint.Parse(bss[3])
                }).ToArray();
            }

            /// <summary>
            /// Stores a profile under the name its XML gives.
            /// </summary>
            public void SetProfile(string profileXml, bool overwrite)
            {
                var profile = new XmlDocument();
                profile.LoadXml(profileXml);
                var name = profile.GetElementsByTagName("name")[0].InnerText;
                // With overwrite false, an existing name keeps its old profile and no error is
                // raised, whereas WlanSetProfile fails with ERROR_ALREADY_EXISTS. The XML is also
                // not checked against the WLAN profile schema here.
                if (overwrite || !_profiles.ContainsKey(name))
                {
                    _profiles[name] = profileXml;
                }
            }

            /// <summary>
            /// Connects with a stored profile. Its key must be the network's own, unless the
            /// network has none; a refused key ends in Disconnected.
            /// </summary>
            public void Connect(string profileName)
            {
                Task.Run(() =>
                {
                    Raise(Wlan.WlanNotificationCodeAcm.ConnectionStart, profileName);
                    var network = ReadNetworks().Select(n => n.Key).FirstOrDefault(n => n[1] == profileName);
                    string profileXml;
                    string key = null;
                    if (_profiles.TryGetValue(profileName, out profileXml))
                    {
                        var profile = new XmlDocument();
                        profile.LoadXml(profileXml);
                        key = profile.GetElementsByTagName("keyMaterial").Cast<XmlNode>().FirstOrDefault()?.InnerText;
                    }
                    if (network != null && profileXml != null && (network[7] == "-" || network[7] == key))
                    {
                        _connectedSsid = profileName;
                        Raise(Wlan.WlanNotificationCodeAcm.ConnectionComplete, profileName);
                    }
                    else
                    {
                        Raise(Wlan.WlanNotificationCodeAcm.Disconnected, profileName);
                    }
                });
            }

            public void Disconnect()
            {
                var ssid = _connectedSsid;
                _connectedSsid = null;
                Task.Run(() =>
                {
                    Raise(Wlan.WlanNotificationCodeAcm.Disconnecting, ssid);
                    Raise(Wlan.WlanNotificationCodeAcm.Disconnected, ssid);
                });
            }

            private void Raise(Wlan.WlanNotificationCodeAcm code, string profileName)
            {
                var notifyData = new Wlan.WlanNotificationData { notificationSource = Wlan.WlanNotificationSource.ACM, NotificationCode = (int)code };
                if (profileName == null)
                {
                    _client.WlanNotification?.Invoke(notifyData);
                    return;
                }
                var connNotifyData = new Wlan.WlanConnectionNotificationData { profileName = profileName };
                WlanConnectionNotification?.Invoke(notifyData, connNotifyData);
                _client.WlanConnectionNotification?.Invoke(notifyData, connNotifyData);
            }
        }
    }
}
