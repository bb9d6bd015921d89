using System;

namespace Brimeto.Zenlelix.IO
{
    /// <summary>
    /// What discovery hands the caller for each device found.
    /// </summary>
    public interface IDeviceInfo
    {
        string Name { get; }

        LinkType LinkType { get; }
    }

    public interface IDeviceProvider
    {
        LinkType LinkType { get; }

        event EventHandler<IDeviceInfo> DeviceDiscovered;

        void DiscoverDevices();
    }

    public interface IDeviceProvider<out T> : IDeviceProvider
    {
        T GetDevice(IDeviceInfo info);
    }
}
