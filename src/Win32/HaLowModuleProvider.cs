/*
 * Reports a single HaLow module device each time discovery runs, but only when the shared HaLow
 * instance says HaLow is available; otherwise it reports nothing.
 */
using Brimeto.Zenlelix.IO.Internal;
using Brimeto.Zenlelix.IO.Win32.HaLowInternal;
using HaLowModuleDevice = Brimeto.Zenlelix.IO.Win32.HaLowInternal.HaLowModuleDevice;

namespace Brimeto.Zenlelix.IO.Win32
{
    internal class HaLowModuleProvider : DeviceProviderBase, IDeviceProvider<IHaLowModuleDevice>
    {
        public HaLowModuleProvider()
        {
        }

        ~HaLowModuleProvider()
        {
        }

        public override LinkType LinkType => LinkType.HaLowModule;

        public IHaLowModuleDevice GetDevice(IDeviceInfo info)
        {
            var device = base.GetDevice(info);
            // Returns the device only when it is a HaLowModuleDevice or a subclass of it; any
            // other device type gives null.
            if (device.GetType() == typeof(HaLowModuleDevice) || device.GetType().IsSubclassOf(typeof(HaLowModuleDevice)))
            {
                return (IHaLowModuleDevice)device;
            }
            return null;
        }

        protected override void DiscoverInternal()
        {
            if (!HaLow.Instance.HaLowAvailable)
            {
                return;
            }
            var device = new HaLowModuleDevice();
            OnDiscoverDevice(device);
        }
    }
}
