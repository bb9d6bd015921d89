/*
 * Keeps the connection state of one wireless network. The constructor takes the starting state
 * from the network's Connected flag and subscribes to the interface's connection notifications,
 * which OnWlanConnectionNotification turns into WifiStatus values. Every change goes through
 * OnConnectionStatusChanged: it starts or stops the received-byte counter, stores the status
 * unless MapState maps it to Any, and raises ConnectionStatusChanged. Connect polls _currentState
 * until the notification handler moves it to Connected or WrongPassword. Cleanup undoes the
 * subscription and stops the counter.
 */
using System;
using System.Net;
using System.Threading;

namespace Brimeto.Zenlelix.IO.Win32.WifiInternal
{
    /// <summary>
    /// Wraps one network seen by a wireless interface and its link state. It follows the
    /// interface's connection notifications for its SSID and reports changes through
    /// ConnectionStatusChanged.
    /// </summary>
    internal sealed class AccessPoint
    {
        private readonly PerSecondCounter _perSecondCounter;
        private WiFi.WifiStatus _currentState;

        internal AccessPoint(WlanClient.WlanInterface wlanInterface, Wlan.WlanAvailableNetwork network)
        {
            Interface = wlanInterface;
            Network = network;
            _currentState = network.flags.HasFlag(Wlan.WlanAvailableNetworkFlags.Connected) ? WiFi.WifiStatus.Connected : WiFi.WifiStatus.Disconnected;
            // Samples the interface's received IPv4 bytes, or 0 when there is no NetworkInterface.
            // Each one-second tick reports BpsChange, which MapState maps to Any, so it raises the
            // event without changing the stored state.
            _perSecondCounter = new PerSecondCounter(
                () => Interface.NetworkInterface?.GetIPv4Statistics().BytesReceived ?? 0L,
                longPerSecond => OnConnectionStatusChanged(WiFi.WifiStatus.BpsChange));
            // The subscription stays in place until Cleanup removes it.
            Interface.WlanConnectionNotification += OnWlanConnectionNotification;
        }

        public WlanClient.WlanInterface Interface { get; }

        public Wlan.WlanAvailableNetwork Network { get; }

        /// <summary>
        /// The SSID as text. Notifications are matched against this name by their profile name.
        /// </summary>
        public string ConnectionName => WiFi.GetStringForSSID(Network.dot11Ssid);

        public event EventHandler<WiFi.WifiStatusEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// Setting the state raises it as an event, as a notification would.
        /// </summary>
        public WiFi.WifiStatus WifiState
        {
            get => _currentState;
            set => OnConnectionStatusChanged(value);
        }

        private void OnConnectionStatusChanged(WiFi.WifiStatus newStatus)
        {
            // Starting the counter also takes a fresh baseline sample, so the first rate covers
            // only the time since connecting.
            if (newStatus == WiFi.WifiStatus.Connected)
            {
                _perSecondCounter.Start();
            }
            else if (newStatus == WiFi.WifiStatus.Disconnected)
            {
                _perSecondCounter.Stop();
            }
            // Statuses that map to Any, such as BpsChange, are passed to listeners but do not
            // replace _currentState.
            if (MapState(newStatus) != ConnectionState.Any)
            {
                _currentState = newStatus;
            }
            ConnectionStatusChanged?.Invoke(this, new WiFi.WifiStatusEventArgs(newStatus));
        }

        /// <summary>
        /// A Disconnected notification while connecting means the key was refused.
        /// </summary>
        private void OnWlanConnectionNotification(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData)
        {
            // Notifications for other profiles on the same interface are ignored.
            if (connNotifyData.profileName != ConnectionName)
            {
                return;
            }
            // Notification codes other than these four leave the state unchanged.
            switch ((Wlan.WlanNotificationCodeAcm)notifyData.NotificationCode)
            {
                case Wlan.WlanNotificationCodeAcm.ConnectionStart:
                    OnConnectionStatusChanged(WiFi.WifiStatus.Connecting);
                    break;
                case Wlan.WlanNotificationCodeAcm.ConnectionComplete:
                    OnConnectionStatusChanged(WiFi.WifiStatus.Connected);
                    break;
                case Wlan.WlanNotificationCodeAcm.Disconnecting:
                    OnConnectionStatusChanged(WiFi.WifiStatus.Disconnecting);
                    break;
                case Wlan.WlanNotificationCodeAcm.Disconnected:
                    OnConnectionStatusChanged(_currentState == WiFi.WifiStatus.Connecting ? WiFi.WifiStatus.WrongPassword : WiFi.WifiStatus.Disconnected);
                    break;
            }
        }

        private static ConnectionState MapState(WiFi.WifiStatus status)
        {
            switch (status)
            {
                // PossibleLinkDown shows as ReConnecting, and PossibleLinkUp shows as Connected.
                case WiFi.WifiStatus.PossibleLinkDown:
                    return ConnectionState.ReConnecting;
                case WiFi.WifiStatus.PossibleLinkUp:
                case WiFi.WifiStatus.Connected:
                    return ConnectionState.Connected;
                case WiFi.WifiStatus.Disconnecting:
                    return ConnectionState.Disconnecting;
                case WiFi.WifiStatus.Disconnected:
                    // Disconnected shows as Idle, not as ConnectionState.Disconnected.
                    return ConnectionState.Idle;
                case WiFi.WifiStatus.Connecting:
                    return ConnectionState.Connecting;
                case WiFi.WifiStatus.OutOfRange:
                    return ConnectionState.OutOfRange;
                case WiFi.WifiStatus.WrongPassword:
                    return ConnectionState.WrongPassword;
                default:
                    return ConnectionState.Any; // No change to state.
            }
        }

        public ConnectionState CurrentState => MapState(_currentState);

        /// <summary>
        /// A possibly lost link still counts here, so ConnectedChannel and Disconnect treat it as
        /// connected.
        /// </summary>
        public bool IsConnectedOrLinkedDown => _currentState == WiFi.WifiStatus.Connected || _currentState == WiFi.WifiStatus.PossibleLinkDown;

        /// <summary>
        /// Also needs ConnectedIP, which is null unless the state is exactly Connected, so
        /// PossibleLinkDown gives false here.
        /// </summary>
        public bool IsConnected => IsConnectedOrLinkedDown && ConnectedIP != null;

        /// <summary>
        /// The interface's IPv4 address while connected, otherwise null.
        /// </summary>
        public IPAddress ConnectedIP => _currentState == WiFi.WifiStatus.Connected
            ? HaLowInternal.AccessPoint.GetIpV4(Interface.NetworkInterface?.GetIPProperties()?.UnicastAddresses)
            : null;

        public int ConnectedChannel => IsConnectedOrLinkedDown ? Interface.Channel : 0;

        public long BitsPerSecond => _perSecondCounter.GetLongPerSecond();

        /// <summary>
        /// The BSS list is read from the interface again on each access.
        /// </summary>
        public Wlan.WlanBssEntry[] BssList => Interface.GetNetworkBssList(Network.dot11Ssid);

        public Encryption Encryption
        {
            get
            {
                switch (Network.dot11DefaultCipherAlgorithm)
                {
                    case Wlan.Dot11CipherAlgorithm.None:
                        return Encryption.None;
                    case Wlan.Dot11CipherAlgorithm.WEP:
                        return Encryption.WEP;
                    case Wlan.Dot11CipherAlgorithm.TKIP:
                        return Encryption.TKIP;
                    case Wlan.Dot11CipherAlgorithm.CCMP:
                        return Encryption.AES;
                    default:
                        return Encryption.Unknown;
                }
            }
        }

        /// <summary>
        /// Stops the counter and stops following the interface's notifications.
        /// </summary>
        public void Cleanup()
        {
            _perSecondCounter.Stop();
            Interface.WlanConnectionNotification -= OnWlanConnectionNotification;
        }

        /// <summary>
        /// Sets a profile made for this network with the request's key, connects and waits up to
        /// 30 s for Connected or WrongPassword, pumping the UI through doEventsDelegate.
        /// </summary>
        public void Connect(AuthRequest request, ApplicationDoEvents doEventsDelegate, bool overwrite)
        {
            // The profile must be in place before Connect, which connects by this network's name.
            Interface.SetProfile(ProfileFactory.Generate(Network, request.Password), overwrite);
            // Set directly, without raising an event or touching the counter. This arms the rule
            // that turns a later Disconnected notification into WrongPassword.
            _currentState = WiFi.WifiStatus.Connecting;
            Interface.Connect(ConnectionName);
            var start = DateTime.Now;
            // Checks every 10 ms or so, calling doEventsDelegate each time. Returning on
            // WrongPassword does not throw, so the caller reads WifiState to tell success from a
            // refused key.
            while ((DateTime.Now - start).TotalSeconds < 30.0)
            {
                doEventsDelegate?.Invoke();
                if (_currentState == WiFi.WifiStatus.Connected || _currentState == WiFi.WifiStatus.WrongPassword)
                {
                    return;
                }
                Thread.Sleep(10);
            }
            // After 30 s without either state, the state stays as the last notification left it.
            throw new TimeoutException("Connect operation timed out.");
        }

        public void Disconnect()
        {
            // Does nothing unless the state is Connected or PossibleLinkDown. The new state then
            // arrives through the notification handler.
            if (IsConnectedOrLinkedDown)
            {
                Interface.Disconnect();
            }
        }
    }
}
