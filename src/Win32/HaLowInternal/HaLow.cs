/*
 * Wraps one HaLowModule behind a shared instance that is created on first use, and keeps the list
 * of AccessPoint objects built from its scan results. While another command holds the Busy flag,
 * each public command returns Busy. The synchronous commands wait a set time for the module's
 * async call and then check _LastCommandResult, which the module's event handlers fill in. Connect
 * and Disconnect pass their work to a thread-pool worker, which clears Busy when it finishes.
 * Connection-info reports from the module update every access point and raise its event only when
 * something has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.HaLowSupport;


namespace Brimeto.Zenlelix.IO.Win32.HaLowInternal
{
    using Brimeto.HaLowSupport.Types;
    class HaLow : HaLowConnection
    {
        #region Fields

        /// <summary>
        /// Created once in the constructor with the temp directory, and its events deliver the
        /// results of the async commands.
        /// </summary>
        readonly HaLowModule _HaLow;
        /// <summary>
        /// Backing field for Instance, created on first access.
        /// </summary>
        static HaLow _HaLowModel;
        /// <summary>
        /// The last successful clear-channel-assessment result, or null after a failed one;
        /// ClearChannelAssessmentResult reads it.
        /// </summary>
        ICollection<CcaInfo> _lastCCA;
        /// <summary>
        /// Scan list from the last successful scan; a failed scan leaves the previous list in
        /// place, and the field stays null until a scan succeeds.
        /// </summary>
        List<ScanData> _ScanData;
        /// <summary>
        /// The response recorded by the latest module event handler; CheckLastCommandResult reads
        /// it after each awaited command.
        /// </summary>
        SXResponse _LastCommandResult;
        /// <summary>
        /// Filled from connection-info reports and read through SerialNumber and Region.
        /// </summary>
        string _SerialNumber;
        string _Region;
        #endregion

        /// <summary>
        /// Each public command sets this before it runs and clears it when it ends;
        /// CheckLastCommandResult clears it before throwing, and the connect and disconnect workers
        /// clear it when they finish.
        /// </summary>
        private bool Busy = false;

        public static HaLow Instance
        {
            get
            {
                // The first caller constructs the instance, and the constructor probes the adapter
                // through _Disconnect.
                return _HaLowModel ?? (_HaLowModel = new HaLow());
            }
        }

        /// <summary>
        /// False when the startup disconnect reports that no adapter was found; it is set only in
        /// the constructor.
        /// </summary>
        public bool HaLowAvailable { get; private set; }

        /// <summary>
        /// Built from scan data; RefreshAccessPoints replaces it, UpdateAccessPoints extends it,
        /// and every connection-info report walks it.
        /// </summary>
        List<AccessPoint> _accessPoints = new List<AccessPoint>();


        public class HaLowStatusEventArgs : EventArgs
        {
            public HaLowStatus NewStatus { get; }

            internal HaLowStatusEventArgs(HaLowStatus status)
            {
                NewStatus = status;
            }
        }
        
        /// <summary>
        /// AccessPoint.MapState converts each value to a ConnectionState and throws for any value
        /// outside this list.
        /// </summary>
        public enum HaLowStatus
        {
            PossibleLinkDown = 0,
            PossibleLinkUp = 1,
            SignalQualityChange = 2,
            BpsChange = 3,
            ScanFinished = 4,
            Disconnecting = 5,
            Disconnected = 6,
            Connecting = 7,
            Connected = 8,
            Scanning = 9,
            OutOfRange = 10,
            WrongPassword = 11,
            Error = 12
        }

        ManualResetEvent _ConnectOperation = new ManualResetEvent(false);
        /// <summary>
        /// The first connection-info report sets this and nothing resets it, so SerialNumber and
        /// Region wait up to a second only until that first report arrives.
        /// </summary>
        ManualResetEvent _connectionInfoAvailable = new ManualResetEvent(false);

        private HaLow()
        {
            _HaLow = new HaLowModule(System.IO.Path.GetTempPath());
            
            _HaLow.ScanCompleted += HaLow_ScanCompleted;
            _HaLow.ConnectionChanged += HaLow_ConnectionChanged;
            _HaLow.ConnectionInfoReceived += HaLow_ConnectionInfoReceived;
            _HaLow.CcaInfoFound += HaLow_CcaInfoFound;
            // The probe disconnect runs while _accessPoints is still empty, so it raises no
            // access-point event; it also leaves Busy false.
            HaLowAvailable = _Disconnect("") != SXResponse.SXNoHaLowAdapterFound;
        }

        private void HaLow_CcaInfoFound(ICollection<CcaInfo> ccaInfos, SXResponse response)
        {
            // Each handler stores the response first, so the command that awaited it can check it
            // once its Wait returns.
            _LastCommandResult = response;
            if (response == SXResponse.SXSuccess)
            {
                _lastCCA = ccaInfos;
            }
            else
            {
                _lastCCA = null;
            }
        }

        private bool _connecting;
        private void HaLow_ConnectionInfoReceived(ConnectionInfo info, SXResponse response)
        {
            _LastCommandResult = response;
            if (info.Channel != null)
            {
                // A channel outside 0 to 499 discards the whole report: serial number, region,
                // access points and the availability signal are all left untouched. int.Parse
                // throws for text that is not a number.
                int channel = int.Parse(info.Channel);
                if (channel < 0 || channel >= 500)
                    return;

            }
            _SerialNumber = info.SerialNumber;
            _Region = info.Country.ToString();
            // The same report is applied to every access point; only an access point whose SSID
            // matches the report can be classed Connected.
            foreach (var ap in _accessPoints)
            {
                var oldChannel = ap.Channel;

                // RSSI becomes a percentage as 2.5 × rssi + 250, clamped to 0 to 100. For example,
                // -70 gives 75, and -95 gives 12 after 12.5 is truncated. A missing or empty RSSI
                // keeps the previous quality.
                var newSignalQuality = info.Rssi != null && info.Rssi != "" ? ap.ConvertRssiToPercent(int.Parse(info.Rssi)) : ap.SignalQuality;
                ap.Channel = info.Channel != null ? int.Parse(info.Channel) : ap.Channel;
                ap.TxPower = info.TxPower != null ? int.Parse(info.TxPower) : ap.TxPower;
                ap.Version = info.Version;
                HaLowStatus connectionState;
                // By this point ap.Channel already holds the reported channel, so Connected needs
                // a positive channel, a matching SSID, client mode and an SXCONNECTED link.
                if (info.Channel != null
                    && ap.Channel > 0
                    && ap.SSID == info.Ssid 
                    && info.Mode == HaLowMode.CLIENT 
                    && info.Connection == Connection.SXCONNECTED)
                {
                    connectionState = HaLowStatus.Connected;
                }
                else if (info.Connection == Connection.SXCONNECT_FAILED)
                {
                    // Every failed connect is reported as WrongPassword.
                    connectionState = HaLowStatus.WrongPassword;
                }
                else
                {
                    connectionState = HaLowStatus.Disconnected;
                    // While _Connect is polling, Disconnected reports are ignored; the later
                    // access points are still updated.
                    if (_connecting)
                    {
                        // AccessPoint.OnConnectionStatusChanged(Disconnected) sets the access
                        // point's connect-failed flag, which makes AccessPoint.Connect disconnect
                        // and throw; skipping here keeps a poll result from ending a connect that
                        // is still in progress.
                        continue;
                    }

                }
                // Events fire only on a transition: Connected or Disconnected when the access
                // point is not already in that state, and WrongPassword only while it is
                // Connecting. Quality is updated first so that handlers see the new value.
                if ((connectionState == HaLowStatus.Connected 
                    && ap.CurrentState != ConnectionState.Connected) ||
                    (connectionState == HaLowStatus.Disconnected && ap.CurrentState != ConnectionState.Disconnected) ||
                    (connectionState == HaLowStatus.WrongPassword && ap.CurrentState == ConnectionState.Connecting))
                {
                    ap.SignalQuality = newSignalQuality;
                    ap.OnConnectionStatusChanged(connectionState);
                }

                // trigger event if signalquality is changed
                else if (ap.SignalQuality != newSignalQuality)
                {
                    // With no state change, a change in quality raises SignalQualityChange; a
                    // change of channel alone raises the same status, because the enum has no
                    // channel status.
                    ap.SignalQuality = newSignalQuality;
                    ap.OnConnectionStatusChanged(HaLowStatus.SignalQualityChange);
                }

                // trigger event if channel changes
                else if (ap.Channel != oldChannel)
                    ap.OnConnectionStatusChanged(HaLowStatus.SignalQualityChange);
            }
            _connectionInfoAvailable.Set();
        }

        private void HaLow_ConnectionChanged(ConnectionInfo info)
        {
        }

        private void HaLow_ScanCompleted(List<ScanData> scanData, SXResponse response)
        {
            _LastCommandResult = response;
            if (response == SXResponse.SXSuccess)
            {
                _ScanData = scanData;

            }
            // ScanFinished is raised on success and on failure. _Connect also calls this handler
            // with a null list to report a missing adapter.
            OnConnectionStatusChanged(HaLowStatus.ScanFinished);
        }


        /// <summary>
        /// Rebuilds the list from the stored scan without scanning again. The counters of the old
        /// access points are stopped, and entries with a channel of 0 or below, or 500 and above,
        /// are dropped. With no stored scan the list ends up empty. The object returned is the
        /// internal list itself.
        /// </summary>
        public IEnumerable<AccessPoint> RefreshAccessPoints()
        {
            foreach (var ap in _accessPoints)
                ap.Cleanup();

            _accessPoints.Clear();

            if (_ScanData != null)
            {
                var newNetworks = new List<AccessPoint>();
                foreach (var scan in _ScanData)
                {
                    if (scan.Channel <= 0 || scan.Channel >= 500) continue;

                    var network = new AccessPoint(scan, this);
                    newNetworks.Add(network);
                }
                _accessPoints = newNetworks;
            }
            return _accessPoints;
        }


        /// <summary>
        /// Scans and then merges the results. Known access points missing from the scan are marked
        /// OutOfRange once, those still present take the scanned channel and quality, and only
        /// scanned entries with an unknown SSID are appended and returned. For example, known A and
        /// B with a scan of B and C marks A OutOfRange, updates B and returns [C].
        /// </summary>
        public List<AccessPoint> UpdateAccessPoints()
        {
            // Scan also fetches connection info, and it throws when either reply is an error.
            if (Scan() != HaLowResponse.Completed || _ScanData == null)
            {
                // A Busy scan, or one that has brought no list yet, returns an empty list, which
                // is indistinguishable from finding nothing.
                return new List<AccessPoint>();
            }
            var newNetworkList = new List<AccessPoint>();

            foreach (var scan in _ScanData)
            {
                if (scan.Channel <= 0 || scan.Channel >= 500) continue;
                
                var network = new AccessPoint(scan, this);
                newNetworkList.Add(network);
            }

            var networks = _accessPoints.ToArray();

            foreach (AccessPoint ap in networks)
            {
                //
                // No longer found?
                //
                if(newNetworkList.All(network => network.SSID != ap.ConnectionName) && ap.CurrentState !=ConnectionState.OutOfRange)
                {
                    ap.OnConnectionStatusChanged(HaLowStatus.OutOfRange);
                    continue;
                }
                // An access point that is already OutOfRange and still missing finds no match here
                // and is skipped. Matching is by SSID, so when SSIDs are duplicated the first
                // candidate is merged and the later ones are added as new.
                var scanned = newNetworkList.Find(network => network.SSID == ap.ConnectionName);
                if (scanned == null)
                    continue;

                ap.Channel = scanned.Channel;
                ap.SignalQuality = scanned.SignalQuality;
                // The candidate only carried the scanned values; stopping its counter and removing
                // it keeps it out of the added list.
                scanned.Cleanup();//don't actually connect
                newNetworkList.Remove(scanned);
                
            }

            var added = new List<AccessPoint>();
            foreach (var ap in newNetworkList)
            {
                added.Add(ap);
                _accessPoints.Add(ap);
            }
            return added;
        }

        #region Public Events

        /// <summary>
        /// Event type of pre/post changes in connection status.
        /// </summary>
        public event EventHandler<HaLowStatusEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// Raises the module-wide event, which carries ScanFinished; statuses for a single access
        /// point go through AccessPoint.ConnectionStatusChanged.
        /// </summary>
        void OnConnectionStatusChanged(HaLowStatus newStatus)
        {
            ConnectionStatusChanged?.Invoke(this, new HaLowStatusEventArgs(newStatus));
        }

        #endregion //Public Events

        #region Private Methods

        /// <summary>
        /// Fills _ScanData with three fixed entries on channels 46 to 48, each with a random RSSI
        /// from -100 to -1, records success and raises ScanFinished as a real scan would;
        /// _accessPoints is not touched.
        /// </summary>
        private void SimulateScan()
        {
            _ScanData = new List<ScanData>();
            var randomNumber = new Random();
            var newSSId = new ScanData();
            newSSId.Channel = 46;
            newSSId.Mac = "01:23:45:67";
            newSSId.RSSI = randomNumber.Next(-100, 0);
            newSSId.Security = SecurityLevel.Open;
            newSSId.SSID = "BRIMETO-SX12-307123456";
            var newSSId1 = new ScanData();
            newSSId1.Channel = 47;
            newSSId1.Mac = "76:54:32:10";
            newSSId1.RSSI = randomNumber.Next(-100, 0);
            newSSId1.Security = SecurityLevel.Wpa;
            newSSId1.SSID = "Not a useful device";
            var newSSId2 = new ScanData();
            newSSId2.Channel = 48;
            newSSId2.Mac = "ba:da:55:ff";
            newSSId2.RSSI = randomNumber.Next(-100, 0);
            newSSId2.Security = SecurityLevel.Open;
            newSSId2.SSID = "BRIMETO-SX12-30789898";
            _ScanData.Add(newSSId);
            _ScanData.Add(newSSId1);
            _ScanData.Add(newSSId2);
            _LastCommandResult = SXResponse.SXSuccess;
            OnConnectionStatusChanged(HaLowStatus.ScanFinished);
        }

        /// <summary>
        /// Passes a fixed ConnectionInfo on channel 64 with a random RSSI through
        /// HaLow_ConnectionInfoReceived, so access points update as they would for a real report.
        /// </summary>
        private void SimulateConnectionStatus()
        {
            var randomNumber = new Random();

            _LastCommandResult = SXResponse.SXSuccess;
            var newInfo = new ConnectionInfo();
            newInfo.BSsid = "84:25:3f:9c:07:ab";
            newInfo.Channel = "64";
            newInfo.Country = Country.UnitedStates;
            newInfo.Mac = "FF:00:00:CC:11:77";
            newInfo.Mode = HaLowMode.CLIENT;
            newInfo.Rssi = randomNumber.Next(-100, 0).ToString();
            newInfo.Ssid = "BRIMETO-SX10-304123456";
            newInfo.TxPower = "17";
            newInfo.Version = "0.0.0.1";
            HaLow_ConnectionInfoReceived(newInfo, SXResponse.SXSuccess);
        }

        /// <summary>
        /// Switches on the _LastCommandResult field; success and any response not listed return
        /// quietly. Error replies clear Busy before throwing, so the exception does not leave later
        /// commands refused.
        /// </summary>
        private void CheckLastCommandResult(SXResponse lastCommandResult)
        {
            switch (_LastCommandResult)
            {
                default:
                    return;

                case SXResponse.SXNoHaLowAdapterFound:
                case SXResponse.SXCommandTimeout:
                case SXResponse.SXCommandError:
                case SXResponse.SXAccessDenied:
                    Busy = false;
                    throw new Exception("Error.  " + ToString(_LastCommandResult));
                case SXResponse.SXInvalidArguments:
                    Busy = false;
                    throw new ArgumentException("Error.  " + ToString(_LastCommandResult));

            }
        }
        #endregion //Private Methods

        /// <summary>
        /// Runs on the caller's thread. If the scan or the follow-up info request throws,
        /// CheckLastCommandResult has already cleared Busy.
        /// </summary>
        public HaLowResponse Scan()
        {
            if (Busy)
                return HaLowResponse.Busy;

            Busy = true;
            ScanForAccessPoints();
            Busy = false;
            return HaLowResponse.Completed;
        }

        public HaLowResponse Info()
        {
            if (Busy)
                return HaLowResponse.Busy;

            Busy = true;
            UpdateConnectionStatus();
            Busy = false;
            return HaLowResponse.Completed;
        }

        /// <summary>
        /// Returns Started at once; Busy stays set until the worker's _Connect finishes, so other
        /// commands return Busy in the meantime.
        /// </summary>
        public override HaLowResponse Connect(string ssid, SecurityLevel security, string password)
        {
            if (Busy)
                return HaLowResponse.Busy;


            Busy = true;
            ConnectStructure connectStruct = new ConnectStructure(ssid, security, password, this);
            ThreadPool.QueueUserWorkItem(WorkConnect, connectStruct);
            return HaLowResponse.Started;
        }

        public override HaLowResponse Disconnect(string ssid)
        {

            if (Busy)
                return HaLowResponse.Busy;
            Busy = true;
            // This constructor leaves Security at its default and Password null; the disconnect
            // worker uses only SSID.
            ConnectStructure connectStruct = new ConnectStructure(ssid, this);
            ThreadPool.QueueUserWorkItem(WorkDisconnect, connectStruct);
            return HaLowResponse.Started;
        }

        public override string SerialNumber
        {
            get
            {
                // Waits at most one second for the first info report and then returns the stored
                // value, which is null if no report has arrived.
                _connectionInfoAvailable.WaitOne(1000);
                return _SerialNumber;
            }
        }

        public override string Region
        {
            get
            {
                _connectionInfoAvailable.WaitOne(1000);
                return _Region;
            }
        }

        public override List<ChannelAssessment> ClearChannelAssessmentResult
        {
            get
            {
                // Copies each stored result into a ChannelAssessment; when no assessment is
                // stored, or the last one failed, the list is empty.
                List<ChannelAssessment> list = new List<ChannelAssessment>();

                if (_lastCCA != null)
                {
                    foreach (var cca in _lastCCA)
                    {
                        ChannelAssessment ca = default(ChannelAssessment);
                        ca.Bandwidth = cca.Bw;
                        ca.Channel = cca.Channel;
                        ca.ChannelUsage = cca.Cca;
                        ca.Frequency = cca.Frequency;
                        ca.Rank = cca.Rank;
                        list.Add(ca);
                    }
                }
                return list;
                
            }
        }

        /// <summary>
        /// Carries the arguments to the thread-pool workers, which receive it as an object and cast
        /// it back.
        /// </summary>
        class ConnectStructure
        {
            public ConnectStructure(string ssid, SecurityLevel security, string password, HaLow handle)
            {
                SSID = ssid;
                Security = security;
                Password = password;
                Handle = handle;
            }

            public ConnectStructure(string ssid, HaLow handle)
            {
                SSID = ssid;
                Handle = handle;
            }
            public string SSID { get; }
            public SecurityLevel Security { get; }
            public string Password { get; }
            public HaLow Handle { get;  }
        }

        static void WorkConnect(Object state)
        {
            ConnectStructure input = (ConnectStructure)state;
            input.Handle._Connect(input.SSID, input.Security, input.Password);
        }


        static void WorkDisconnect(Object state)
        {
            ConnectStructure input = (ConnectStructure)state;
            input.Handle._Disconnect(input.SSID);
        }

        public override HaLowResponse Reset()
        {
            if (Busy)
                return HaLowResponse.Busy;
            Busy = true;
            ResetModule();
            Busy = false;
            return HaLowResponse.Completed;
        }

        public override HaLowResponse SetTxPower(uint power)
        {
            if (Busy)
                return HaLowResponse.Busy;
            Busy = true;
            _SetTxPower(power);
            Busy = false;
            return HaLowResponse.Completed;
        }

        public override HaLowResponse SetCountry(Country country)
        {
            if (Busy)
                return HaLowResponse.Busy;
            Busy = true;
            _SetCountry(country);
            Busy = false;
            return HaLowResponse.Completed;
        }

        public override HaLowResponse ClearChannelAssessment()
        {
            if (Busy)
                return HaLowResponse.Busy;
            Busy = true;
            _ClearChannelsAssessment();
            Busy = false;
            return HaLowResponse.Completed;
        }

        /// <summary>
        /// Text used in the exception messages thrown by CheckLastCommandResult.
        /// </summary>
        private String ToString(SXResponse response)
        {
            switch(response)
            {
                case SXResponse.SXAccessDenied: return "Access Denied.";
                case SXResponse.SXCommandError: return "Command error.";
                case SXResponse.SXInvalidArguments: return "Invalid arguments.";
                case SXResponse.SXNoHaLowAdapterFound: return "No HaLow adapter found.";
                case SXResponse.SXSuccess: return "Success.";
                case SXResponse.SXCommandTimeout: return "Command timeout";
                default:return "Unknown";
            }
        }


        private void ScanForAccessPoints()
        {
            // After 8 seconds Wait returns false without throwing, and the check then sees
            // whatever result the last event stored.
            _HaLow.ScanAsync().Wait(8000);

            CheckLastCommandResult(_LastCommandResult);

            // A follow-up info request refreshes each access point's connection state after the
            // scan.
            UpdateConnectionStatus();
        }

        private void UpdateConnectionStatus()
        {
            _HaLow.GetInfoAsync().Wait(2000);
            
            CheckLastCommandResult(_LastCommandResult);
        }

        private void ResetModule()
        {
            // Waits up to 15 seconds for the module reset; no reply is checked, so Reset returns
            // Completed whenever the wait ends.
            _HaLow.ResetAsync().Wait(15000);
        }

        private void _SetTxPower(uint power)
        {
            // These module calls run synchronously, and their callers return Completed without
            // reading a reply.
            _HaLow.SetTxPower((int)power);
        }

        private void _SetCountry(Country country)
        {
            _HaLow.SetCountryCode(country);
        }

        private void _ClearChannelsAssessment()
        {
            // Waits up to 15 seconds; the results arrive through HaLow_CcaInfoFound.
            _HaLow.GetCcaInfoAsync(100,2).Wait(15000);

            CheckLastCommandResult(_LastCommandResult);
        }


        /// <summary>
        /// Only the first access point with that SSID receives the status. An unknown SSID, such as
        /// the empty one from the constructor probe, raises nothing.
        /// </summary>
        private void SignalConnectionStatusChange(string ssid, HaLowStatus status)
        {
            var ap = _accessPoints.Find(x => x.SSID == ssid);
            ap?.OnConnectionStatusChanged(status);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It reports Connecting and starts the module connect. On
        /// success it polls connection info every 750 ms for up to a minute, until the access point
        /// is Connected or WrongPassword; otherwise it reports Error. Busy is cleared at the end.
        /// </summary>
        private void _Connect(string ssid, SecurityLevel security, string password)
        {
            SignalConnectionStatusChange(ssid, HaLowStatus.Connecting);
            Task<SXResponse> connectAsyncTask;
            // Open networks are connected without a password.
            if (security == SecurityLevel.Open)
                connectAsyncTask = _HaLow.ConnectAsync(ssid, security);
            else
                connectAsyncTask = _HaLow.ConnectAsync(ssid, security, password);
            // Result blocks until the task finishes, even when this 15-second wait has already
            // ended.
            connectAsyncTask.Wait(15000);
            if (connectAsyncTask.Result == SXResponse.SXSuccess)
            {
                // While this is set, HaLow_ConnectionInfoReceived ignores Disconnected reports
                // from the polling below.
                _connecting = true;
                var endMinute = DateTime.Now.AddMinutes(1);
                while(endMinute.CompareTo(DateTime.Now) > 0)
                {
                    try
                    {
                        // Calls UpdateConnectionStatus directly, because Info would return Busy
                        // while this connect holds the flag.
                        UpdateConnectionStatus();
                    }
                    catch (Exception)
                    {
                        // An error reply, such as a lost adapter, ends the wait. Thrown on this
                        // worker thread it would end the process.
                        break;
                    }
                    // Find returns null if the SSID is not in _accessPoints; then there is no
                    // state to wait for.
                    var ap = _accessPoints.Find(x => x.SSID == ssid);
                    if(ap == null || ap.CurrentState == ConnectionState.Connected || ap.CurrentState == ConnectionState.WrongPassword)
                    {
                        break;
                    }
                    Thread.Sleep(750);
                }
                _connecting = false;
            }
            else if (connectAsyncTask.Result == SXResponse.SXNoHaLowAdapterFound)
            {
                // Reports the missing adapter through the scan handler, which records the result
                // and raises ScanFinished without replacing the stored scan.
                HaLow_ScanCompleted(null, SXResponse.SXNoHaLowAdapterFound);
                // Error leaves the access point's recorded state unchanged, so AccessPoint.Connect
                // keeps waiting until its own timeout.
                SignalConnectionStatusChange(ssid, HaLowStatus.Error);
            }
            else
            {
                SignalConnectionStatusChange(ssid, HaLowStatus.Error);
            }
            Busy = false;
        }

        /// <summary>
        /// Disconnects synchronously and returns the module's reply. The constructor calls it
        /// directly to probe for an adapter, and WorkDisconnect calls it on a pool thread. Busy is
        /// cleared whichever reply comes back.
        /// </summary>
        private SXResponse _Disconnect(string ssid)
        {
            // The module disconnect takes no SSID; ssid only selects which access point receives
            // the status.
            var result = _HaLow.Disconnect();
            if(result == SXResponse.SXSuccess)
            {
                SignalConnectionStatusChange(ssid, HaLowStatus.Disconnected);
            }
            else
            {
                SignalConnectionStatusChange(ssid, HaLowStatus.Error);
            }
            Busy = false;
            return result;
        }

        void ReadFirmwareVersion()
        {
        }
    }
}
