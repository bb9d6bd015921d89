using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Brimeto.Zenlelix.IO.Win32
{
    /// <summary>
    /// EventArgs for discovering Bluetooth, mDNS, and Bonjour devices.
    /// </summary>
    public class DiscoverArgs : EventArgs
    {
        /// <summary>
        /// Name of the device.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Address and port - applies only to network devices.
        /// </summary>
        public IPEndPoint RemoteEP { get; set; }

        /// <summary>
        /// Unique identifier - applies only to Bluetooth devices.
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// Device Generation ID - applies to Bonjour devices.
        /// </summary>
        public string GenerationId { get; set; }

        /// <summary>
        /// The interface where the device is located on.
        /// </summary>
        public NetworkInterface SourceIf { get; set; }
    }

    /// <summary>
    /// Event data for network adapter changes. Added and Removed are separate arrays of interfaces.
    /// </summary>
    public class AdapterArgs : EventArgs
    {
        public NetworkInterface[] Added { get; set; }
        public NetworkInterface[] Removed { get; set; }
    }
}
