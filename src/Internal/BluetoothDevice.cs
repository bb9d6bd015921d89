/*
 * Holds one Bluetooth device's name, address and link type as passed in; Ports starts empty and
 * IsPaired false, and callers fill them in.
 */
using System.Collections.Generic;

namespace Brimeto.Zenlelix.IO.Internal
{
    internal class BluetoothDevice : IBluetoothDevice
    {
        public BluetoothDevice(string name, string address, LinkType linkType)
        {
            Name = name;
            Address = address;
            LinkType = linkType;
        }

        public string Name { get; }

        public string Address { get; }

        public LinkType LinkType { get; }

        public List<int> Ports { get; } = new List<int>();

        public bool IsPaired { get; set; }
    }
}
