// Stand-in for the USB HaLow adapter and its support library, which these machines lack. The
// adapter is read from the text file named by ZENLELIX_HALOW, one entry per line:
//   serial <text> | version <text> | country <Country> | power <dBm>
//   ap <ssid> <bssid> <channel> <rssi> <SecurityLevel> [password]
//   cca <channel> <bandwidth> <usage> <frequency> <rank>
// Without that file there is no adapter: every command answers SXNoHaLowAdapterFound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brimeto.HaLowSupport.Types;

namespace Brimeto.HaLowSupport
{
    public class HaLowModule
    {
        private string _connectedSsid;
        private Connection _connection = Connection.SXDISCONNECTED;
        private int? _txPower;
        private Country? _country;

        public HaLowModule(string workingDirectory)
        {
        }

        public event Action<List<ScanData>, SXResponse> ScanCompleted;
        public event Action<ConnectionInfo> ConnectionChanged;
        public event Action<ConnectionInfo, SXResponse> ConnectionInfoReceived;
        public event Action<ICollection<CcaInfo>, SXResponse> CcaInfoFound;

        private static List<string[]> ReadAdapter()
        {
            var path = Environment.GetEnvironmentVariable("ZENLELIX_HALOW");
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            return File.ReadAllLines(path)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 1).ToList();
        }

        private static string Setting(List<string[]> adapter, string key)
        {
            return adapter.FirstOrDefault(fields => fields[0] == key)?[1];
        }

        private static IEnumerable<string[]> Entries(List<string[]> adapter, string key)
        {
            return adapter.Where(fields => fields[0] == key);
        }

        private static SXResponse Result(List<string[]> adapter)
        {
            return adapter == null ? SXResponse.SXNoHaLowAdapterFound : SXResponse.SXSuccess;
        }

        public Task ScanAsync()
        {
            return Task.Run(() =>
            {
                var adapter = ReadAdapter();
                var scan = adapter == null ? null : Entries(adapter, "ap").Select(ap => new ScanData
                {
                    SSID = ap[1],
                    Mac = ap[2],
                    Channel = int.Parse(ap[3]),
                    RSSI = int.Parse(ap[4]),
                    Security = (SecurityLevel)Enum.Parse(typeof(SecurityLevel), ap[5])
                }).ToList();
                ScanCompleted?.Invoke(scan, Result(adapter));
            });
        }

        private ConnectionInfo Info(List<string[]> adapter)
        {
            if (adapter == null)
            {
                return new ConnectionInfo();
            }
            var ap = Entries(adapter, "ap").FirstOrDefault(fields => fields[1] == _connectedSsid);
            return new ConnectionInfo
            {
                SerialNumber = Setting(adapter, "serial"),
                Version = Setting(adapter, "version"),
                Country = _country ?? (Country)Enum.Parse(typeof(Country), Setting(adapter, "country") ?? "Europe"),
                TxPower = _txPower?.ToString() ?? Setting(adapter, "power"),
                Mode = HaLowMode.CLIENT,
                Connection = _connection,
                Ssid = ap?[1],
                BSsid = ap?[2],
                Channel = ap?[3],
                Rssi = ap?[4]
            };
        }

        public Task GetInfoAsync()
        {
            return Task.Run(() =>
            {
                var adapter = ReadAdapter();
                ConnectionInfoReceived?.Invoke(Info(adapter), Result(adapter));
            });
        }

        public Task<SXResponse> ConnectAsync(string ssid, SecurityLevel security)
        {
            return ConnectAsync(ssid, security, null);
        }

        /// <summary>
        /// Accepts the command when the access point is in range; whether the password was right
        /// shows in the next info, as connected or as a failed connect.
        /// </summary>
        public Task<SXResponse> ConnectAsync(string ssid, SecurityLevel security, string password)
        {
            return Task.Run(() =>
            {
                var adapter = ReadAdapter();
                if (adapter == null)
                {
                    return SXResponse.SXNoHaLowAdapterFound;
                }
                var ap = Entries(adapter, "ap").FirstOrDefault(fields => fields[1] == ssid);
                if (ap == null)
                {
                    return SXResponse.SXInvalidArguments;
                }
                var accepted = ap[5] == nameof(SecurityLevel.Open) || (ap.Length > 6 && ap[6] == password);
                _connectedSsid = accepted ? ssid : null;
                _connection = accepted ? Connection.SXCONNECTED : Connection.SXCONNECT_FAILED;
                ConnectionChanged?.Invoke(Info(adapter));
                return SXResponse.SXSuccess;
            });
        }

        public SXResponse Disconnect()
        {
            var adapter = ReadAdapter();
            if (adapter != null)
            {
                _connectedSsid = null;
                _connection = Connection.SXDISCONNECTED;
                ConnectionChanged?.Invoke(Info(adapter));
            }
            return Result(adapter);
        }

        /// <summary>
        /// A reset drops the connection and returns power and country to the adapter's own.
        /// </summary>
        public Task ResetAsync()
        {
            return Task.Run(() =>
            {
                _txPower = null;
                _country = null;
                Disconnect();
            });
        }

        public SXResponse SetTxPower(int power)
        {
            _txPower = power;
            return Result(ReadAdapter());
        }

        public SXResponse SetCountryCode(Country country)
        {
            _country = country;
            return Result(ReadAdapter());
        }

        public Task GetCcaInfoAsync(int duration, int repeat)
        {
            return Task.Run(() =>
            {
                var adapter = ReadAdapter();
                var found = adapter == null ? null : Entries(adapter, "cca").Select(cca => new CcaInfo
                {
                    Channel = int.Parse(cca[1]),
                    Bw = int.Parse(cca[2]),
                    Cca = double.Parse(cca[3], CultureInfo.InvariantCulture),
                    Frequency = int.Parse(cca[4]),
                    Rank = int.Parse(cca[5])
                }).ToList();
                CcaInfoFound?.Invoke(found, Result(adapter));
            });
        }
    }
}
