using System;
using System.Collections.Generic;

namespace Brimeto.Zenlelix.IO.Internal
{
    /// <summary>
    /// Runs discovery on every provider and hands each device found on through one event. It
    /// remembers which provider found a device, so the typed device can be looked up later.
    /// </summary>
    public abstract class DeviceManagerBase
    {
        private readonly Dictionary<IDeviceInfo, IDeviceProvider> _foundBy = new Dictionary<IDeviceInfo, IDeviceProvider>();

        protected abstract IEnumerable<IDeviceProvider> Providers { get; }

        public event EventHandler<IDeviceInfo> DeviceDiscovered;

        public void Discover()
        {
            foreach (var provider in Providers)
            {
                provider.DiscoverDevices();
            }
        }

        protected void OnDeviceDiscovered(object sender, IDeviceInfo device)
        {
            lock (_foundBy)
            {
                _foundBy[device] = (IDeviceProvider)sender;
            }
            DeviceDiscovered?.Invoke(this, device);
        }

        /// <summary>
        /// Returns the device behind an info that DeviceDiscovered handed over, or the default when
        /// it is unknown or not of the link type's device interface.
        /// </summary>
        public T GetDevice<T>(LinkType<T> linkType, IDeviceInfo info)
        {
            IDeviceProvider provider;
            lock (_foundBy)
            {
                _foundBy.TryGetValue(info, out provider);
            }
            return provider?.LinkType == linkType && provider is IDeviceProvider<T> typed ? typed.GetDevice(info) : default(T);
        }
    }
}
