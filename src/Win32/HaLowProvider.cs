/*
 * Discovers HaLow access points through the shared HaLow instance. A discovery run reports a
 * module device and starts a scan. It then blocks until the instance raises a ScanFinished status
 * or 16 seconds pass, and reports each access point as a device. A ten-second timer, started after
 * the first run, keeps calling Info on the instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using Brimeto.Zenlelix.IO.Internal;
using Brimeto.Zenlelix.IO.Win32.HaLowInternal;
using HaLowDevice = Brimeto.Zenlelix.IO.Win32.HaLowInternal.HaLowDevice;
using HaLowModuleDevice = Brimeto.Zenlelix.IO.Win32.HaLowInternal.HaLowModuleDevice;

namespace Brimeto.Zenlelix.IO.Win32
{
    internal class HaLowProvider : DeviceProviderBase, IDeviceProvider<IHaLowDevice>
    {
        private readonly System.Timers.Timer _conStatusTimer = new System.Timers.Timer(10 * 1000);
        private readonly ManualResetEvent _scanCompleteEvent = new ManualResetEvent(false);

        public HaLowProvider()
        {
            // The handler subscribed here sets the scan-complete event that DiscoverInternal waits
            // on.
            HaLow.Instance.ConnectionStatusChanged += InstanceOnConnectionStatusChanged;
            _conStatusTimer.Elapsed += ConStatusTimerOnElapsed;
            if (HaLow.Instance.HaLowAvailable)
            {
                HaLow.Instance.Info();
            }
        }

        ~HaLowProvider()
        {
            // Stopping and closing the timer in the finalizer keeps its Elapsed handler from
            // calling Info after the provider is collected.
            _conStatusTimer.Stop();
            _conStatusTimer.Close();
        }

        private void ConStatusTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            HaLow.Instance.Info();
        }

        private void InstanceOnConnectionStatusChanged(object sender, HaLow.HaLowStatusEventArgs e)
        {
            if (e.NewStatus == HaLow.HaLowStatus.ScanFinished)
            {
                _scanCompleteEvent.Set();
            }
        }

        public override LinkType LinkType => LinkType.HaLow;

        public IHaLowDevice GetDevice(IDeviceInfo info)
        {
            var device = base.GetDevice(info);
            if (device.GetType() == typeof(HaLowDevice) || device.GetType().IsSubclassOf(typeof(HaLowDevice)))
            {
                return (IHaLowDevice)device;
            }
            return null;
        }

        protected override void DiscoverInternal()
        {
            if (!HaLow.Instance.HaLowAvailable)
            {
                return;
            }
            // The event is reset before scanning so a ScanFinished signal left from an earlier run
            // cannot end this wait early.
            _scanCompleteEvent.Reset();
            var device = new HaLowModuleDevice();
            OnDiscoverDevice(device);
            HaLow.Instance.Scan();
            _scanCompleteEvent.WaitOne(16 * 1000); // Try 16 seconds
            // Access points are read whether the scan finished or the wait timed out.
            HandleNewAccessPoints(HaLow.Instance.RefreshAccessPoints());
            _conStatusTimer.Start();
        }

        private void HandleNewAccessPoints(IEnumerable<AccessPoint> accesspoints)
        {
            foreach (var ap in accesspoints.ToList())
            {
                HaLowDevice dev;
                // Upper-casing the connection name first makes the match ignore case; matching
                // access points get a device built with the fixed default password.
                if (ap.ConnectionName.ToUpper().Contains("BRIMETO-SX"))
                {
                    const string defaultPassword = "<DEFAULT_DEVICE_PASSWORD>";
                    dev = new DefaultPasswordHaLowDevice(ap, defaultPassword);
                }
                else
                {
                    dev = new HaLowDevice(ap);
                }
                OnDiscoverDevice(dev);
            }
        }
    }
}
