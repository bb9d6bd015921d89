/*
 * Adapts one AccessPoint to the Internal.WifiDevice base so its ConnectionStatus follows the
 * access point. Status events from the access point update the state directly. While
 * ConnectionStatusUpdateRate is Normal, a one-second timer also polls connection details. Connect
 * obtains a key for encrypted networks, builds an AuthRequest and calls the access point's
 * Connect; the _connecting flag suppresses link and connected events during that call. BSSIDs
 * converts the access point's BSS entries into MAC strings and channel numbers.
 */
using System;
using System.Collections.Generic;
using Brimeto.Zenlelix.IO.Internal;
using Timer = System.Timers.Timer;

namespace Brimeto.Zenlelix.IO.Win32.WifiInternal
{
    internal class WifiDevice : Internal.WifiDevice
    {
        private readonly AccessPoint _ap;
        /// <summary>
        /// A System.Timers timer, so Elapsed runs on a thread pool thread. It is started only when
        /// the update rate is Normal.
        /// </summary>
        private readonly Timer _conStatusTimer = new Timer(1000);
        /// <summary>
        /// True only while Connect is running. The event handler reads it to ignore link and
        /// connected notifications during that time.
        /// </summary>
        private bool _connecting;
        private UpdateRate _connectionStatusUpdateRate;

        /// <summary>
        /// Holds the last key used. It is cleared when a WrongPassword status arrives.
        /// </summary>
        protected string password = string.Empty;
        protected string defaultpassword = string.Empty;

        internal WifiDevice(AccessPoint ap) : base(ap.ConnectionName)
        {
            _ap = ap;
            _connectionStatusUpdateRate = UpdateRate.None;
            // The initial state is Connected if the access point is connected, LinkDown if it is
            // only connected-or-linked-down, and Idle otherwise.
            ConnectionState state = ap.IsConnected ? ConnectionState.Connected : ap.IsConnectedOrLinkedDown ? ConnectionState.LinkDown : ConnectionState.Idle;
            UpdateConnectionStatus(state);
            _conStatusTimer.Elapsed += ConStatusTimerOnElapsed;
            _ap.ConnectionStatusChanged += AccessPointOnConnectionStatusChanged;
        }

        /// <summary>
        /// Detaches the status handler and stops and closes the timer when this object is
        /// finalized.
        /// </summary>
        ~WifiDevice()
        {
            if (_ap != null)
            {
                _ap.ConnectionStatusChanged -= AccessPointOnConnectionStatusChanged;
            }
            _conStatusTimer.Stop();
            _conStatusTimer.Close();
        }

        private void ConStatusTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Ticks that arrive after the rate has been set to None do nothing.
            if (_connectionStatusUpdateRate != UpdateRate.None)
            {
                UpdateConnectionDetails();
            }
        }

        public override UpdateRate ConnectionStatusUpdateRate
        {
            get => _connectionStatusUpdateRate;
            set
            {
                _connectionStatusUpdateRate = value;
                // Any rate other than Normal stops the timer.
                if (value == UpdateRate.Normal)
                    _conStatusTimer.Start();
                else
                    _conStatusTimer.Stop();
            }
        }

        private void UpdateConnectionStatus(ConnectionState state)
        {
            try
            {
                // Uses the access point's ConnectedChannel, whereas UpdateConnectionDetails uses
                // the interface channel and the access point's own CurrentState.
                ConnectionStatus = new WifiConnectionStatus(state, _ap.ConnectedIP, _ap.ConnectedChannel, _ap.Network.wlanSignalQuality, _ap.BitsPerSecond);
                // since a disconnect would reset the connection status update rate
                ConnectionStatusUpdateRate = ConnectionStatusUpdateRate;
            }
            catch (Exception)
            {
                // Any failure while reading access point details reports Idle. The update rate is
                // still reapplied, which restarts or stops the timer.
                ConnectionStatus = new WifiConnectionStatus(ConnectionState.Idle);
                ConnectionStatusUpdateRate = ConnectionStatusUpdateRate;
            }
        }

        /// <summary>
        /// Refreshes details using the access point's current state, not a caller-supplied one. It
        /// does not reapply the update rate.
        /// </summary>
        private void UpdateConnectionDetails()
        {
            try
            {
                ConnectionStatus = new WifiConnectionStatus(_ap.CurrentState, _ap.ConnectedIP, _ap.Interface.Channel, _ap.Network.wlanSignalQuality, _ap.BitsPerSecond);
            }
            catch (Exception)
            {
                ConnectionStatus = new WifiConnectionStatus(ConnectionState.Idle);
            }
        }

        /// <summary>
        /// Returns defaultpassword, which this class never sets, so it stays empty unless a
        /// subclass changes it.
        /// </summary>
        public override string DefaultPassword => defaultpassword;
        public override Encryption Encryption => _ap.Encryption;

        public override List<BSSID> BSSIDs
        {
            get
            {
                var ret = new List<BSSID>();
                try
                {
                    foreach (var entry in _ap.BssList)
                    {
                        byte[] macBytes = entry.dot11Bssid;
                        String[] macStringBytes = new String[macBytes.Length];
                        // Each MAC byte becomes two lowercase hex digits joined with no separator.
                        // For example, {0x00, 0x1A, 0xFF, ...} gives "001aff...".
                        for (int i = 0; i < macBytes.Length; i++)
                        {
                            macStringBytes[i] = macBytes[i].ToString("x2");
                        }
                        string macString = String.Join("", macStringBytes);


                        ret.Add(new BSSID
                        {
                            Channel = MapFrequencyToChannel(entry.chCenterFrequency),
                            RSSI = entry.linkQuality,
                            MacAddress = macString
                        });
                    }
                }
                catch
                {
                }
                // Any exception while reading entries is swallowed, and only the entries converted
                // so far are returned.
                return ret;
                
            }
        }

        /// <summary>
        /// Takes a centre frequency in kHz. For example, 5180000 gives (180000/5000)=36, 2412000
        /// gives ((12-12)/5)+1=1, 2437000 gives 6, and 2484000 gives (84-14)/5=14. Exact boundary
        /// values such as 2480000 or 5000000, and frequencies outside these ranges, return 0.
        /// </summary>
        private uint MapFrequencyToChannel(uint chCenterFrequency)
        {
            if (chCenterFrequency > 5000000)
            {
                // 5Ghz band
                return ((chCenterFrequency - 5000000) / 5000);
            }
            if (chCenterFrequency > 2400000 && chCenterFrequency < 2480000)
            {
                // 2.4 Ghz lower channels
                return (((chCenterFrequency - 2400000) / 1000 - 12) / 5) + 1;
            }
            if (chCenterFrequency > 2480000 && chCenterFrequency < 2500000)
            {
                // 2.4 Ghz upper channels
                return (((chCenterFrequency - 2400000) / 1000 - 14) / 5) + 0;
            }
            return 0;
        }

        public override void Connect(ApplicationDoEvents doEventsDelegate, Func<string> requestKey)
        {
            _connecting = true;
            try
            {
                // A key is requested only for encrypted networks, through the caller's delegate or
                // RequestKey when no delegate is given. Open networks reuse the stored password.
                if (_ap.Encryption != Encryption.None)
                {
                    password = requestKey == null ? RequestKey() : requestKey();
                }
                var authRequest = new AuthRequest(_ap) { Password = password };
                _ap.Connect(authRequest, doEventsDelegate, true);
            }
            finally
            {
                // The flag is cleared and details are refreshed even if Connect throws, and the
                // exception still propagates to the caller.
                _connecting = false;
                UpdateConnectionDetails();
            }
        }

        public override void Disconnect()
        {
            _ap.Disconnect();
        }

        /// <summary>
        /// Translates WiFi status values into connection states. Any exception while doing so falls
        /// back to Idle.
        /// </summary>
        private void AccessPointOnConnectionStatusChanged(object sender, WiFi.WifiStatusEventArgs e)
        {
            try
            {
                WiFi.WifiStatus status = e.NewStatus;
                switch (status)
                {
                    case WiFi.WifiStatus.Disconnecting:
                        UpdateConnectionStatus(ConnectionState.Disconnecting);
                        break;
                    case WiFi.WifiStatus.Disconnected:
                        UpdateConnectionStatus(ConnectionState.Idle);
                        break;
                    case WiFi.WifiStatus.Connecting:
                        UpdateConnectionStatus(ConnectionState.Connecting);
                        break;
                    case WiFi.WifiStatus.SignalQualityChange:
                    case WiFi.WifiStatus.BpsChange:
                        UpdateConnectionDetails();
                        // After the refresh, a status still showing LinkDown while the access
                        // point reports connected is promoted to Connected.
                        if ((ConnectionStatus.ConnectionState == ConnectionState.LinkDown) && _ap.IsConnected)
                        {
                            UpdateConnectionStatus(ConnectionState.Connected);
                        }
                        break;
                    case WiFi.WifiStatus.PossibleLinkDown:
                    case WiFi.WifiStatus.PossibleLinkUp:
                    case WiFi.WifiStatus.Connected:
                        // Ignored while Connect is in progress. The refresh in Connect's finally
                        // block brings the state up to date afterwards.
                        if (_connecting)
                            return;
                        ConnectionState state = _ap.IsConnected ? ConnectionState.Connected : _ap.IsConnectedOrLinkedDown ? ConnectionState.LinkDown : ConnectionState.Idle;
                        UpdateConnectionStatus(state);
                        break;
                    case WiFi.WifiStatus.OutOfRange:
                        UpdateConnectionStatus(ConnectionState.OutOfRange);
                        break;
                    case WiFi.WifiStatus.WrongPassword:
                        // The stored key is discarded before WrongPassword is reported.
                        password = "";
                        UpdateConnectionStatus(ConnectionState.WrongPassword);
                        break;
                }
            }
            catch (Exception)
            {
                // Errors from the branches above reset the status to Idle.
                UpdateConnectionStatus(ConnectionState.Idle);
            }        
        }
    }
}
