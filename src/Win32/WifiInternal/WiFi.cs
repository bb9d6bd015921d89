/*
 * Lazily created single instance that wraps a WlanClient. The constructor subscribes to connection
 * and general WLAN notifications, then loads the interface list once. ACM-source notifications are
 * turned into WifiStatus values and raised through ConnectionStatusChanged. RefreshAccessPoints
 * rebuilds the shared AccessPoint list from every interface's available networks.
 * UpdateAccessPoints requests a scan and then reconciles the existing list by decoded SSID text,
 * marking missing entries OutOfRange and appending unseen networks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brimeto.Zenlelix.IO.Win32.WifiInternal
{
    internal class WiFi
    {
        #region Fields

        /// <summary>
        /// Assigned only in the constructor. WifiAvailable also checks it for null.
        /// </summary>
        private readonly WlanClient _client;
        /// <summary>
        /// Shared list of known access points. RefreshAccessPoints replaces it and
        /// UpdateAccessPoints appends to it and changes its entries' states.
        /// </summary>
        private List<AccessPoint> _accessPoints = new List<AccessPoint>();
        private static WiFi _wifiModel;

        #endregion

        #region Private Methods

        /// <summary>
        /// The handlers are attached before the interfaces are read. Interfaces is loaded only
        /// here, so adapters that appear later are not seen by this instance.
        /// </summary>
        private WiFi()
        {
            _client = new WlanClient();
            _client.WlanConnectionNotification += InterfaceOnWlanConnectionNotification;
            _client.WlanNotification += InterfaceOnWlanNotification;
            RefreshInterfaces();
        }

        private void InterfaceOnWlanConnectionNotification(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData)
        {
            // Notifications from sources other than ACM are dropped before the code is cast. The
            // cast is only meaningful for ACM codes.
            if (notifyData.notificationSource != Wlan.WlanNotificationSource.ACM)
                return;
            var code = (Wlan.WlanNotificationCodeAcm)notifyData.NotificationCode;
            switch (code)
            {
                case Wlan.WlanNotificationCodeAcm.ConnectionStart:
                    OnConnectionStatusChanged(WifiStatus.Connecting);
                    break;
                case Wlan.WlanNotificationCodeAcm.Disconnecting:
                    OnConnectionStatusChanged(WifiStatus.Disconnecting);
                    break;
                case Wlan.WlanNotificationCodeAcm.Disconnected:
                // Both terminal codes share one call that picks Connected or Disconnected. ACM
                // codes not listed in this switch raise nothing.
                case Wlan.WlanNotificationCodeAcm.ConnectionComplete:
                    OnConnectionStatusChanged(code == Wlan.WlanNotificationCodeAcm.ConnectionComplete ? WifiStatus.Connected : WifiStatus.Disconnected);
                    break;
            }
        }

        private void InterfaceOnWlanNotification(Wlan.WlanNotificationData notifyData)
        {
            if (notifyData.notificationSource != Wlan.WlanNotificationSource.ACM)
                return;
            var code = (Wlan.WlanNotificationCodeAcm)notifyData.NotificationCode;
            switch (code)
            {
                case Wlan.WlanNotificationCodeAcm.ScanComplete:
                case Wlan.WlanNotificationCodeAcm.BackgroundScanEnabled:
                    // BackgroundScanEnabled is reported as Scanning and ScanComplete as
                    // ScanFinished.
                    if (code == Wlan.WlanNotificationCodeAcm.BackgroundScanEnabled)
                        OnConnectionStatusChanged(WifiStatus.Scanning);
                    else
                        OnConnectionStatusChanged(WifiStatus.ScanFinished);
                    break;
            }
        }
      
        #endregion

        #region Properties
        private WlanClient.WlanInterface[] Interfaces
        {
            get;
            set;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// The instance is created on first access, and that creation runs the constructor's client
        /// setup.
        /// </summary>
        public static WiFi Instance => _wifiModel ?? (_wifiModel = new WiFi());
        /// <summary>
        /// True when a client exists and at least one interface was found at construction time.
        /// </summary>
        public bool WifiAvailable => _client != null && Interfaces.Any();
        public enum WifiStatus
        {
            PossibleLinkDown,
            PossibleLinkUp,
            SignalQualityChange,
            BpsChange,
            ScanFinished,
            Disconnecting,
            Disconnected,
            Connecting,
            Connected,
            Scanning,
            OutOfRange,
            WrongPassword
        }

        public event EventHandler<WifiStatusEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// Raises the event with this instance as sender. Nothing happens when there are no
        /// subscribers.
        /// </summary>
        private void OnConnectionStatusChanged(WifiStatus newStatus)
        {
            ConnectionStatusChanged?.Invoke(this, new WifiStatusEventArgs(newStatus));
        }

        public class WifiStatusEventArgs : EventArgs
        {
            public WifiStatus NewStatus { get; }

            internal WifiStatusEventArgs(WifiStatus status)
            {
                NewStatus = status;
            }
        }

        #region Wlan Handling

        /// <summary>
        /// Retrieves information about all available wireless networks.
        /// </summary>
        /// <returns>An enumeration of instances of <see cref="AccessPoint"/>, each representing one wireless network.
        /// Note that the enumeration is subject to changes at all times.</returns>
        public IEnumerable<AccessPoint> RefreshAccessPoints()
        {
            // Without interfaces, the previous list is returned unchanged and its entries are not
            // cleaned up.
            if (!WifiAvailable) return _accessPoints;
            foreach (AccessPoint ap in _accessPoints)
            {
                // Every old AccessPoint is cleaned up before the list is cleared, so callers
                // holding earlier entries get cleaned-up objects.
                ap.Cleanup();
            }
            _accessPoints.Clear();
            var accessPoints = new List<AccessPoint>();
            foreach (WlanClient.WlanInterface wlanIface in Interfaces)
            {
                accessPoints.AddRange(LoadNetworks(wlanIface).Select(network => new AccessPoint(wlanIface, network)));
            }
            // The field is pointed at the newly built list, not refilled.
            _accessPoints = accessPoints;
            return _accessPoints;
        }

        // Retrieves the available networks.
        private List<Wlan.WlanAvailableNetwork> LoadNetworks(WlanClient.WlanInterface wlanIface)
        {
            var wlanAvailableNetworks = wlanIface.GetAvailableNetworkList(0);
            var networks = new List<Wlan.WlanAvailableNetwork>();
            foreach (Wlan.WlanAvailableNetwork network in wlanAvailableNetworks)
            {
                string name = GetStringForSSID(network.dot11Ssid);
                bool hasName = !string.IsNullOrEmpty(name);
                // Keeps only the first entry for each decoded SSID and drops entries whose name is
                // empty. For example, two "Home" entries yield one network, and a hidden network
                // with an empty SSID yields none.
                if (!networks.Any(n => GetStringForSSID(n.dot11Ssid).Equals(name)) && hasName)
                {
                    networks.Add(network);
                }
            }
            return networks;
        }

        /// <summary>
        /// Instructs the first suitable wireless network interface to initiate a scan.
        /// </summary>
        /// <returns>The result of the interface's scan request, or zero if no interface was asked to scan.</returns> 
        public int ScanAccessPoints()
        {
            foreach (WlanClient.WlanInterface wlanIface in Interfaces)
            {
                // With one interface, that interface scans. With several, the first one whose
                // description lacks "Intel" scans. If every description contains "Intel", no scan
                // runs and 0 is returned.
                if (Interfaces.Length <= 1 || !wlanIface.InterfaceDescription.Contains("Intel"))
                    return wlanIface.Scan();
            }
            return 0;
        }

        // Retrieves a string representation for the given SSID.
        internal static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            // Invalid UTF-8 byte sequences in the SSID become replacement characters rather than
            // causing an error.
            return Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }


        /// <summary>
        /// Initiates a scan for all access points.
        /// </summary>
        /// <returns>List of new access points</returns>
        public List<AccessPoint> UpdateAccessPoints()
        {
            // The scan result is ignored, and networks are read straight after the request.
            ScanAccessPoints();
            var networks = new List<Wlan.WlanAvailableNetwork>();
            var newAps = new List<AccessPoint>();
            foreach (WlanClient.WlanInterface wlanIface in Interfaces)
            {
                networks.AddRange(LoadNetworks(wlanIface));
                foreach (var accessPoint in _accessPoints.ToArray())
                {
                    // An existing access point whose name is absent from this list is marked
                    // OutOfRange, and the loop moves to the next one.
                    if (networks.All(network => GetStringForSSID(network.dot11Ssid) != accessPoint.ConnectionName))
                    {
                        accessPoint.WifiState = WifiStatus.OutOfRange;
                        continue;
                    }
                    var match = networks.Find(network => GetStringForSSID(network.dot11Ssid) == accessPoint.ConnectionName);
                    // The matched network is removed, so what remains after the loop are networks
                    // with no existing AccessPoint.
                    networks.Remove(match);
                    var currentStatus = match.flags.HasFlag(Wlan.WlanAvailableNetworkFlags.Connected) ? WifiStatus.Connected : WifiStatus.Disconnected;

                    // WifiState is assigned only when it actually changes, Connected if the
                    // network carries the Connected flag and Disconnected otherwise.
                    if (accessPoint.WifiState != currentStatus)
                        accessPoint.WifiState = currentStatus;
                }

                foreach (var network in networks)
                {
                    // Two separate AccessPoint objects are built for each new network. The
                    // returned ones are not the same instances that are stored in _accessPoints.
                    _accessPoints.Add(new AccessPoint(wlanIface, network));
                    newAps.Add(new AccessPoint(wlanIface, network));
                }
            }
            return newAps;
        }

        private void RefreshInterfaces()
        {
            Interfaces = _client.GetInterfaces();
        }
        #endregion
        #endregion
    }
}
