using System;
using System.Collections.Generic;

namespace Brimeto.Zenlelix.IO.Internal
{
    /// <summary>
    /// Base of a Wi-Fi network device. The subclass sets ConnectionStatus as its access point
    /// reports changes.
    /// </summary>
    internal abstract class WifiDevice : IWifiDevice
    {
        protected WifiDevice(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public LinkType LinkType => LinkType.Wifi;

        public WifiConnectionStatus ConnectionStatus { get; protected set; }

        public abstract UpdateRate ConnectionStatusUpdateRate { get; set; }

        public abstract string DefaultPassword { get; }

        public abstract Encryption Encryption { get; }

        public abstract List<BSSID> BSSIDs { get; }

        public abstract void Connect(ApplicationDoEvents doEventsDelegate, Func<string> requestKey);

        public abstract void Disconnect();

        /// <summary>
        /// The key used when the caller passed no key callback.
        /// </summary>
        protected string RequestKey()
        {
            return DefaultPassword;
        }
    }
}
