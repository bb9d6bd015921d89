using System.Net;
using System.Net.NetworkInformation;

namespace Brimeto.Zenlelix.IO.Win32
{
    /// <summary>
    /// A device announced by DNS-SD, as its discovery described it.
    /// </summary>
    internal class NetworkDevice : INetworkDevice
    {
        private readonly DiscoverArgs _args;

        public NetworkDevice(DiscoverArgs args)
        {
            _args = args;
        }

        public string Name => _args.Name;

        public LinkType LinkType => LinkType.Network;

        public IPEndPoint RemoteEP => _args.RemoteEP;

        public NetworkInterface SourceIf => _args.SourceIf;
    }
}
