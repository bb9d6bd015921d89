using System;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Brimeto.HaLowSupport.Types;

namespace Brimeto.Zenlelix.IO.Win32.HaLowInternal
{
    /// <summary>
    /// Wraps one scanned access point and its link state. It talks to the radio only through the
    /// IHaLowConnection it is given, and reports changes through ConnectionStatusChanged.
    /// </summary>
    internal sealed class AccessPoint
    {
        #region Private member fields
        /// <summary>
        /// Samples BytesReceived on the adapter once per period. Each update raises a BpsChange
        /// event.
        /// </summary>
        private readonly PerSecondCounter _perSecondCounter;
        /// <summary>
        /// Connect clears these two flags and then polls them. The Connected and Disconnected
        /// branches of OnConnectionStatusChanged set them, possibly from a worker thread.
        /// </summary>
        private volatile bool _connectFailed;
        private volatile bool _connectSucceeded;
        private HaLow.HaLowStatus _currentState;

        private int _channel;
        private Guid _interfaceGuid;
        private uint _quality;
        private string _ssid;
        private string _mac;
        private SecurityLevel _security;
        private IHaLowConnection _haLowConnection;

        // for convenience the interface can be obtained by matching its description
        public NetworkInterface NetworkInterface
        {
            // Walks every adapter on each read and returns the first one whose description
            // contains the gadget text. Returns null when no such adapter is present, so callers
            // must use ?. on the result.
            get
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface n in interfaces)
                {
                    if (n.Description.Contains("USB Ethernet/RNDIS Gadget Brimeto"))
                    {
                        // Side effect: each successful lookup caches the adapter Id as a Guid.
                        _interfaceGuid = new Guid(n.Id);
                        return n;
                    }
                }
                return null;
            }
        }

        #endregion //Private member fields

        /// <summary>
        /// Linear map clamped to 0..100. For example, -100 dBm gives 0, -80 dBm gives 50, -60 dBm
        /// gives 100, and -70 dBm gives 75.
        /// </summary>
        public uint ConvertRssiToPercent(int rssi)
        {
            double dIntermediate = 2.5 * rssi + 250.0;
            // The cast truncates toward zero, so -79 dBm gives 52.5, which becomes 52.
            Int32 nIntermediate = (Int32)dIntermediate;

            if (nIntermediate > 100) return 100;
            if (nIntermediate < 0) return 0;

            return (UInt32)nIntermediate;
            
        }
        
        /// <summary>
        /// Quality is converted from RSSI once here. Later updates come through the SignalQuality
        /// setter.
        /// </summary>
        internal AccessPoint(ScanData data, IHaLowConnection haLowConnection)
        {
            _haLowConnection = haLowConnection; 
            _channel = data.Channel;
            _quality = ConvertRssiToPercent(data.RSSI);
            _ssid = data.SSID;
            _security = data.Security;
            _mac = data.Mac;
            _perSecondCounter = new PerSecondCounter(
                () => NetworkInterface?.GetIPv4Statistics().BytesReceived ?? 0L,
                OnLongPerSecondUpdate);
            _currentState = HaLow.HaLowStatus.Disconnected;
        }
 

        /// <summary>
        /// The rate value is ignored here. Only the notification matters, and listeners read
        /// BitsPerSecond themselves.
        /// </summary>
        void OnLongPerSecondUpdate(long longPerSecond)
        {
            // NOTE: This explicitly causes an event, so that applications like ZENLELIX-MC will update their Signal bar
            //       on the main form for this connection.
            OnConnectionStatusChanged(HaLow.HaLowStatus.BpsChange);
        }

        #region Statistics Events

        public event EventHandler<HaLow.HaLowStatusEventArgs> ConnectionStatusChanged;
        /// <summary>
        /// Order matters: the side effects run first, then the stored state changes, then the event
        /// fires. Handlers therefore already see the updated flags, quality and state.
        /// </summary>
        public void OnConnectionStatusChanged(HaLow.HaLowStatus newStatus)
        {
            switch (newStatus)
            {
                // when event indicates connected ...
                case HaLow.HaLowStatus.Connected:
                    _connectSucceeded = true;
                    _perSecondCounter.Start();
                    break;
                // when event indicates disconnected...
                case HaLow.HaLowStatus.Disconnected:
                    // Any Disconnected report counts as a failure for a Connect call that is still
                    // waiting, including one that arrives during connecting.
                    _connectFailed = true;
                    _perSecondCounter.Stop();
                    _quality = 0;
                    _channel = 0;
                    break;
            }
            // Don't allow SignalQualityChange, BpsChange, ScanFinished, Scanning or Error to be recorded as the _currentState
            if (MapState(newStatus) != ConnectionState.Any)
                _currentState = newStatus;

            ConnectionStatusChanged?.Invoke(this, new HaLow.HaLowStatusEventArgs(newStatus));
        }

        /// <summary>
        /// Every HaLowStatus value must have a case here. An unhandled value throws, both from
        /// OnConnectionStatusChanged and from CurrentState.
        /// </summary>
        ConnectionState MapState(HaLow.HaLowStatus newStatus)
        {
            switch (newStatus)
            {
                // A possible link drop is shown as reconnecting, while IsConnectedOrLinkedDown
                // still treats it as connected.
                case HaLow.HaLowStatus.PossibleLinkDown:
                    return ConnectionState.ReConnecting;

                case HaLow.HaLowStatus.PossibleLinkUp:
                    return ConnectionState.Connected;

                case HaLow.HaLowStatus.Disconnecting:
                    return ConnectionState.Disconnecting;

                case HaLow.HaLowStatus.Disconnected:
                    return ConnectionState.Disconnected;

                case HaLow.HaLowStatus.Connecting:
                    return ConnectionState.Connecting;

                case HaLow.HaLowStatus.Connected:
                    return ConnectionState.Connected;

                case HaLow.HaLowStatus.OutOfRange:
                        return ConnectionState.OutOfRange;

                case HaLow.HaLowStatus.WrongPassword:
                        return ConnectionState.WrongPassword;

                case HaLow.HaLowStatus.SignalQualityChange:
                case HaLow.HaLowStatus.BpsChange:
                case HaLow.HaLowStatus.ScanFinished:
                case HaLow.HaLowStatus.Scanning:
                    return ConnectionState.Any;  // No change to state.

                case HaLow.HaLowStatus.Error:
                    return ConnectionState.Any;  // No change to state because error may not be final

                default:
                    throw new ArgumentOutOfRangeException(nameof(newStatus), newStatus, null);
            }
        }
        #endregion //Statistics Events

        #region Public Methods
        
        /// <summary>
        /// Indicates the current WiFi Connection state for this .ConnectionName.
        /// </summary>
        public ConnectionState CurrentState
        {
            // Derived from the last state-changing status. Transient statuses never reach
            // _currentState, so they never show here.
            get { return MapState(_currentState); }
        }

        internal HaLow.HaLowStatus HaLowState 
        { get { return _currentState; } set { OnConnectionStatusChanged(value); } }

        /// <summary>
        ///  The DHCP assigned IP Address or null.
        /// </summary>
        public IPAddress ConnectedIP
        {
            get
            {
                // Takes the first usable IPv4 address from the adapter's DHCP server list. It
                // returns null when the adapter is missing or the list is empty.
                IPAddress ipv4 = GetIpV4(NetworkInterface?.GetIPProperties()?.DhcpServerAddresses);
                // The address is only exposed in Connected. In PossibleLinkDown it returns null,
                // so IsConnected becomes false even though IsConnectedOrLinkedDown is true.
                if (HaLowState == HaLow.HaLowStatus.Connected)  // Return ipv4 if connectionStatus shows Connected.
                    return ipv4; // may be null if DHCP disabled or provided addresses not valid
                else
                    return null;
            }
        }

        public int Channel { 
            get { return _channel; }
            set { _channel = value; }
        }

        public uint SignalQuality
        {
            get { return _quality; }
            set { _quality = value; }
        }


        ///<summary>
        /// Returns the SSID of the access point.
        ///</summary>
        public string ConnectionName
        {
            get { return _ssid; }
        }

        public Encryption Encryption
        {
            get
            {
                switch (_security)
                {
                    case SecurityLevel.Open:
                        return Encryption.None;
                    case SecurityLevel.Wpa:
                    case SecurityLevel.Wpa2:
                    case SecurityLevel.Wpa3:
                        return Encryption.AES;
                    default:
                        return Encryption.Unknown;
                }
            }
        }

        /// <summary>
        /// Return the network SSID. For some types of Access Points
        /// the SSID may not yet be known, such as discovered ad-hoc networks.
        /// </summary>
        /// <remarks>
        /// This value is sometimes null during connection attempts.
        /// </remarks>
        public string SSID
        {
            get { return _ssid; }
        }

        /// <summary>
        /// Return the network MAC. 
        /// </summary>
        /// <remarks>
        /// This value is sometimes null during connection attempts.
        /// </remarks>
        public string MAC
        {
            get { return _mac; }
        }

        ///<summary>
        /// Returns current number of bits per second (BPS) transferred over this
        /// interface.
        ///</summary>
        public long BitsPerSecond
        {            
            get { return _perSecondCounter.GetLongPerSecond(); }
        }

        /// <summary>
        /// Determine if a specific profile has encryption
        /// </summary>
        public bool IsSecure
        {
            get
            {
                return false;
            }
        }

        ///<summary>
        /// Stops the bits per second counter of this access point.
        /// </summary>
        public void Cleanup()
        {
            _perSecondCounter.Stop();
        }

        #endregion //Public Methods

        #region Public Properties

        /// <summary>
        /// Returns a value indicating whether the access point is state == Connected and IP obtained.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                IPAddress ip = ConnectedIP;
                // Needs all three: a connected or held state, a non-null address, and an address
                // that is neither the none address nor loopback.
                return IsConnectedOrLinkedDown && ip != null 
                              && !ip.Equals(IPAddress.None) && !ip.Equals(IPAddress.Loopback);                
            }
        }

        /// <summary>
        /// Returns a value indicating whether the access point is state == Connected or being held in Connected state because of a possible link down event.
        /// </summary>
        public bool IsConnectedOrLinkedDown { get {  return _currentState == HaLow.HaLowStatus.Connected || _currentState == HaLow.HaLowStatus.PossibleLinkDown; } }

        public bool IsDisconnected
        {
            get
            {
                return true; 
            }
        }

        public int TxPower { get; internal set; }

        public string Version { get; internal set; }

        #endregion //Public Properties

        #region Connection Methods

        internal bool IsValidPassword(string password)
        {
            return PasswordHelper.IsValid(password);
        }

        /// <summary>
        /// Blocks the caller and pumps the UI through doEventsDelegate while it spins. The delegate
        /// may be null, in which case the loop spins without yielding.
        /// </summary>
        public void Connect(AuthRequest request, ApplicationDoEvents doEventsDelegate)
        {
            _connectFailed = false;
            _connectSucceeded = false;
            // The connection call may return Busy or Started. Its result is not checked here, so
            // the 65 second wait runs either way.
            _haLowConnection.Connect(_ssid, _security, request.Password);

            DateTime start = DateTime.Now;
            bool succeeded = false;
            // First phase: wait up to 65 s for Connected or Disconnected. A failure disconnects
            // and then throws. Running out of time throws TimeoutException.
            while ((DateTime.Now - start).TotalSeconds < 65.0)
            {
                doEventsDelegate?.Invoke();
                if (_connectSucceeded)
                {
                    succeeded = true;
                    break;
                }
                if (_connectFailed)
                {
                    Disconnect();
                    throw new Exception("Connection to HaLow device failed.");
                }
            }
            if (!succeeded)
                throw new TimeoutException("Connect operation timed out.");

            // wait for the IP address to be obtained
            start = DateTime.Now;
            // Second phase: wait up to 30 s for an address. If none arrives it returns without an
            // error, so callers should check IsConnected.
            while ((DateTime.Now - start).TotalSeconds < 30.0)
            {
                doEventsDelegate?.Invoke();
                if (IsConnected)
                    break;
            }
        }

        public void Disconnect()
        {
            // Only sends a disconnect from Connected or PossibleLinkDown. In every other state
            // this does nothing.
            if (IsConnectedOrLinkedDown)
                HaLowConnection.RetryWhileBusy(() => _haLowConnection.Disconnect(_ssid));
        }

        public void Reset()
        {
            HaLowConnection.RetryWhileBusy(() => _haLowConnection.Reset());
        }

        public void SetTxPower(uint power)
        {
            HaLowConnection.RetryWhileBusy(() => _haLowConnection.SetTxPower(power));
        }

        private Country RegulatoryDomainToCountry(RegulatoryDomain domain)
        {
            // Unknown is deliberately treated as Europe. Any value not listed here throws
            // ArgumentException.
            switch (domain)
            {
                case RegulatoryDomain.Unknown:
                case RegulatoryDomain.Europe:
                    return Country.Europe;
                case RegulatoryDomain.UnitedStates:
                    return Country.UnitedStates;
                case RegulatoryDomain.Australia:
                    return Country.Australia;
                default:
                    throw new ArgumentException("Unknown regulatory domain.");
            }
        }

        public void SetRegulatoryDomain(RegulatoryDomain domain)
        {
            HaLowConnection.RetryWhileBusy(() => _haLowConnection.SetCountry(RegulatoryDomainToCountry(domain)));
        }

        public void ClearChannelAssessment()
        {
            HaLowConnection.RetryWhileBusy(() => _haLowConnection.ClearChannelAssessment());
        }

        #endregion //Connection Methods

        #region Address Helpers

        private static IPAddress GetIpV4(IPAddressCollection dhcpServerAddresses)
        {
            if (dhcpServerAddresses == null || dhcpServerAddresses.Count == 0)
                return null;

            foreach (IPAddress ip in dhcpServerAddresses)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    if (!ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.Loopback))
                        return IPAddress.Parse(ip.ToString());
            }
            return null;
        }

        /// <summary>
        /// Same filter as the DHCP overload, but returns the collection's own address object.
        /// </summary>
        public static IPAddress GetIpV4(UnicastIPAddressInformationCollection col)
        {
            if (col == null || col.Count == 0)
                return null;

            foreach (UnicastIPAddressInformation ip in col)
            {
                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    if (!ip.Address.Equals(IPAddress.Any) && !ip.Address.Equals(IPAddress.Loopback))
                        return ip.Address;
            }
            return null;
        }

        #endregion //Address Helpers
    }
}
