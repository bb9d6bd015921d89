using System;
using System.Collections.Generic;

namespace Brimeto.Zenlelix.IO.Internal
{
    /// <summary>
    /// Keeps every device a discovery reports, so that the caller can get it back from the info it
    /// was handed.
    /// </summary>
    internal abstract class DeviceProviderBase : IDeviceProvider
    {
        private readonly List<IDeviceInfo> _devices = new List<IDeviceInfo>();

        public abstract LinkType LinkType { get; }

        public event EventHandler<IDeviceInfo> DeviceDiscovered;

        protected abstract void DiscoverInternal();

        public void DiscoverDevices()
        {
            DiscoverInternal();
        }

        protected void OnDiscoverDevice(IDeviceInfo device)
        {
            lock (_devices)
            {
                _devices.Add(device);
            }
            DeviceDiscovered?.Invoke(this, device);
        }

        public IDeviceInfo GetDevice(IDeviceInfo info)
        {
            lock (_devices)
            {
                return _devices.Find(device => device == info);
            }
        }
    }
}
