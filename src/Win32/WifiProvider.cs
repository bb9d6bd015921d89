/*
 * Turns visible Wi-Fi networks into discovered devices. DiscoverInternal starts a scan on the
 * shared WiFi instance and blocks until the ScanFinished status sets the event or the wait times
 * out. It then reports each access point through OnDiscoverDevice and starts a timer that reports
 * the list from UpdateAccessPoints the same way every 10 seconds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using Brimeto.Zenlelix.IO.Internal;
using Brimeto.Zenlelix.IO.Win32.WifiInternal;
using WifiDevice = Brimeto.Zenlelix.IO.Win32.WifiInternal.WifiDevice;

namespace Brimeto.Zenlelix.IO.Win32
{
    internal class WifiProvider : DeviceProviderBase, IDeviceProvider<IWifiDevice>
    {
        private readonly System.Timers.Timer _conStatusTimer = new System.Timers.Timer(10 * 1000);
        private readonly ManualResetEvent _scanCompleteEvent = new ManualResetEvent(false);

        public WifiProvider()
        {
            WiFi.Instance.ConnectionStatusChanged += InstanceOnConnectionStatusChanged;
            _conStatusTimer.Elapsed += ConStatusTimerOnElapsed;
        }

        ~WifiProvider()
        {
            _conStatusTimer.Stop();
            _conStatusTimer.Close();
        }

        /// <summary>
        /// Rescans and reports the networks that were not seen before.
        /// </summary>
        private void ConStatusTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            HandleNewAccessPoints(WiFi.Instance.UpdateAccessPoints());
        }

        private void InstanceOnConnectionStatusChanged(object sender, WiFi.WifiStatusEventArgs e)
        {
            if (e.NewStatus == WiFi.WifiStatus.ScanFinished)
            {
                _scanCompleteEvent.Set();
            }
        }

        public override LinkType LinkType => LinkType.Wifi;

        public new IWifiDevice GetDevice(IDeviceInfo info)
        {
            return (IWifiDevice)base.GetDevice(info);
        }

        /// <summary>
        /// Waits up to 16 seconds for the scan to finish, then reads the network list anyway.
        /// </summary>
        protected override void DiscoverInternal()
        {
            if (!WiFi.Instance.WifiAvailable)
            {
                return;
            }
            // Reset first so that a ScanFinished left over from an earlier scan cannot end this
            // wait at once, since the status handler sets the event from another thread.
            _scanCompleteEvent.Reset();
            WiFi.Instance.ScanAccessPoints();
            _scanCompleteEvent.WaitOne(16 * 1000);
            HandleNewAccessPoints(WiFi.Instance.RefreshAccessPoints());
            // Elapsed handlers run on thread-pool threads, so HandleNewAccessPoints can run at the
            // same time as a later DiscoverInternal call.
            _conStatusTimer.Start();
        }

        private void HandleNewAccessPoints(IEnumerable<AccessPoint> accessPoints)
        {
            // ToList takes a snapshot before any device is reported, so no OnDiscoverDevice
            // handler runs while the source sequence is still being enumerated.
            foreach (var ap in accessPoints.ToList())
            {
                OnDiscoverDevice(new WifiDevice(ap));
            }
        }
    }
}
