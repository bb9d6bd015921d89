using System;
using Brimeto.Zenlelix.IO.Win32;

namespace Brimeto.Zenlelix.IO.Example
{
    /// <summary>
    /// Discovers on every link type and prints each device found with its link type and name.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var manager = new DeviceManager();
            manager.DeviceDiscovered += (sender, device) => Console.WriteLine(device.LinkType + "\t" + device.Name);
            manager.Discover();
        }
    }
}
