/*
 * Adapts one access point to the device abstraction by mirroring the point's connection state into
 * ConnectionStatus. State arrives two ways: the point's ConnectionStatusChanged event, mapped case
 * by case in AccessPointOnConnectionStatusChanged, and a one-second timer that polls CurrentState
 * while the update rate is Automatic. Connect sets _connecting so that connection events arriving
 * mid-attempt are ignored, then refreshes the status itself once the attempt ends. Configuration
 * calls pass straight through to the access point.
 */
using System;
using Brimeto.Zenlelix.IO.Internal;

namespace Brimeto.Zenlelix.IO.Win32.HaLowInternal
{
    internal class HaLowDevice : Internal.HaLowDevice
    {
        private readonly AccessPoint _ap;
        private bool _connecting;
        private UpdateRate _connectionStatusUpdateRate;
        /// <summary>
        /// Its Elapsed handler runs on a thread-pool thread because no synchronizing object is set,
        /// and the timer only runs while ConnectionStatusUpdateRate is Automatic.
        /// </summary>
        private readonly System.Timers.Timer _conStatusTimer = new System.Timers.Timer(1000.0);

        protected string password = string.Empty;

        protected string defaultpassword = string.Empty;

        internal HaLowDevice(AccessPoint ap) : base(ap.ConnectionName)
        {
            _ap = ap;
            _connectionStatusUpdateRate = UpdateRate.Manual;
            _conStatusTimer.Elapsed += ConStatusTimerOnElapsed;
            // Takes an initial snapshot before subscribing; because the rate is already Manual,
            // this also leaves the timer stopped.
            UpdateConnectionStatus(_ap.CurrentState);
            _ap.ConnectionStatusChanged += AccessPointOnConnectionStatusChanged;
        }

        ~HaLowDevice()
        {
            if (_ap != null)
                _ap.ConnectionStatusChanged -= AccessPointOnConnectionStatusChanged;
            _conStatusTimer.Stop();
            _conStatusTimer.Close();
        }

        private void ConStatusTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Guards against a tick that is still raised after the rate was switched away from
            // Automatic, since stopping a System.Timers.Timer can let an already queued Elapsed
            // through.
            if (_connectionStatusUpdateRate != UpdateRate.Manual)
                UpdateConnectionStatus(_ap.CurrentState);
        }

        public override UpdateRate ConnectionStatusUpdateRate
        {
            get => _connectionStatusUpdateRate;
            set
            {
                _connectionStatusUpdateRate = value;
                // Any value other than Automatic, including Manual, stops polling.
                if (value == UpdateRate.Automatic)
                    _conStatusTimer.Start();
                else
                    _conStatusTimer.Stop();
            }
        }

        private void UpdateConnectionStatus(ConnectionState state)
        {
            try
            {
                // Combines the given state with live values read from the access point; if any of
                // those reads throws, the catch records a bare Disconnected status instead.
                ConnectionStatus = new HaLowConnectionStatus(state, _ap.ConnectedIP, _ap.Channel, _ap.SignalQuality,
                    _ap.BitsPerSecond);
                // Reassigning the property re-runs its setter, so the timer is started or stopped
                // again to match the current rate.
                ConnectionStatusUpdateRate = ConnectionStatusUpdateRate;
            }
            catch (Exception)
            {
                ConnectionStatus = new HaLowConnectionStatus(ConnectionState.Disconnected);
                ConnectionStatusUpdateRate = ConnectionStatusUpdateRate;
            }
        }

        public override Encryption Encryption => _ap.Encryption;

        public override int Channel => _ap.Channel;

        public override string MAC => _ap.MAC;

        public override string DefaultPassword => defaultpassword;

        public override void Connect(ApplicationDoEvents doEventsDelegate, Func<string> requestKey)
        {
            _connecting = true;
            try
            {
                if (_ap.Encryption != Encryption.None)
                {
                    // We want to request a key regardless of if the password has been set
                    // in the case that the password is wrong.
                    password = requestKey == null ? base.RequestKey() : requestKey();
                }
                // For an open access point the stored password is sent unchanged, which is empty
                // after a WrongPassword event has cleared it.
                var authRequest = new AuthRequest(_ap) { Password = password };
                _ap.Connect(authRequest, doEventsDelegate);
            }
            finally
            {
                // Runs even when Connect throws, so events stop being suppressed and the status
                // reflects whatever state the attempt left behind.
                _connecting = false;
                UpdateConnectionStatus(_ap.CurrentState);
            }
        }

        public override void Disconnect()
        {
            _ap.Disconnect();
        }

        public override void Reset()
        {
            _ap.Reset();
        }

        public override void SetTransmitPower(uint power)
        {
            _ap.SetTxPower(power);
        }

        public override void SetRegulatoryDomain(RegulatoryDomain domain)
        {
            _ap.SetRegulatoryDomain(domain);
        }

        public override void ClearChannelAssessment()
        {
            _ap.ClearChannelAssessment();
        }

        private void AccessPointOnConnectionStatusChanged(object sender, HaLow.HaLowStatusEventArgs e)
        {
            try
            {
                HaLow.HaLowStatus status = e.NewStatus;
                // Statuses not listed here leave ConnectionStatus unchanged.
                switch (status)
                {
                    case HaLow.HaLowStatus.Disconnecting:
                        UpdateConnectionStatus(ConnectionState.Disconnecting);
                        break;
                    case HaLow.HaLowStatus.Disconnected:
                        UpdateConnectionStatus(ConnectionState.Disconnected);
                        break;
                    case HaLow.HaLowStatus.Connecting:
                        UpdateConnectionStatus(ConnectionState.Connecting);
                        break;
                    case HaLow.HaLowStatus.SignalQualityChange:
                    case HaLow.HaLowStatus.BpsChange:
                        // A quality or rate change while marked LinkDown promotes the status to
                        // Connected once the point reports a connection; otherwise the point's own
                        // CurrentState is taken.
                        if (ConnectionStatus.ConnectionState == ConnectionState.LinkDown && _ap.IsConnected)
                            UpdateConnectionStatus(ConnectionState.Connected);
                        else
                            UpdateConnectionStatus(_ap.CurrentState);
                        break;
                    case HaLow.HaLowStatus.PossibleLinkDown:
                    case HaLow.HaLowStatus.PossibleLinkUp:
                    case HaLow.HaLowStatus.Connected:
                        // Suppressed during Connect, whose finally block records the final state
                        // instead.
                        if (_connecting)
                            return;
                        // Connected takes precedence over LinkDown, and anything else counts as
                        // Disconnected.
                        ConnectionState state = _ap.IsConnected ? ConnectionState.Connected :
                            _ap.IsConnectedOrLinkedDown ? ConnectionState.LinkDown : ConnectionState.Disconnected;
                        UpdateConnectionStatus(state);
                        break;
                    case HaLow.HaLowStatus.OutOfRange:
                        UpdateConnectionStatus(ConnectionState.OutOfRange);
                        break;
                    case HaLow.HaLowStatus.WrongPassword:
                        password = "";
                        UpdateConnectionStatus(ConnectionState.WrongPassword);
                        break;
                }
            }
            catch (Exception)
            {
                // Any failure while mapping, such as reading IsConnected, falls back to
                // Disconnected.
                UpdateConnectionStatus(ConnectionState.Disconnected);
            }
        }
    }
}
