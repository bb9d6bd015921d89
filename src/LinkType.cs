namespace Brimeto.Zenlelix.IO
{
    /// <summary>
    /// The kind of link a device is reached through. There is one instance per kind, so link types
    /// are compared with ==.
    /// </summary>
    public class LinkType
    {
        public static readonly LinkType<IBluetoothDevice> BluetoothPaired = new LinkType<IBluetoothDevice>("BluetoothPaired");
        public static readonly LinkType<IBluetoothDevice> BluetoothScan = new LinkType<IBluetoothDevice>("BluetoothScan");
        public static readonly LinkType<INetworkDevice> Network = new LinkType<INetworkDevice>("Network");
        public static readonly LinkType<IWifiDevice> Wifi = new LinkType<IWifiDevice>("Wifi");
        public static readonly LinkType<IRadioDevice> Radio = new LinkType<IRadioDevice>("Radio");
        public static readonly LinkType<IHaLowDevice> HaLow = new LinkType<IHaLowDevice>("HaLow");
        public static readonly LinkType<IHaLowModuleDevice> HaLowModule = new LinkType<IHaLowModuleDevice>("HaLowModule");

        private readonly string _name;

        internal LinkType(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    /// <summary>
    /// A link type that also names the device interface its devices are found as.
    /// </summary>
    public sealed class LinkType<T> : LinkType
    {
        internal LinkType(string name) : base(name)
        {
        }
    }
}
