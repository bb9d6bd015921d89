/*
 * Shared base for the hardware tests. Its static constructor makes a per-run temp folder, points
 * Mono's registry and each ZENLELIX_ variable at files there, and writes the Wi-Fi and HaLow stubs
 * once. Its instance constructor wipes the registry trees and per-test stub files before every
 * test. Helpers write registry values and run one provider's discovery. Tests run one at a time
 * because they all share this registry, these files and the library's singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brimeto.Zenlelix.IO.Internal;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimeto.Zenlelix.IO.Tests
{
    /// <summary>
    /// Points every stand-in at a file of this run and Mono's registry at a store of its own, before
    /// the library's singletons first read them. Each test starts from a registry that holds only
    /// what Windows always has, with no Bluetooth, WMI or radio bay data.
    /// </summary>
    public abstract class HardwareTest
    {
        /// <summary>
        /// A new GUID per run keeps files from earlier runs out of the way.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "zenlelix-tests", Guid.NewGuid().ToString("N"));

        protected const string Dongle = "{6a1f3e52-0000-4000-8000-00000000cafe}";

        static HardwareTest()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Stub("registry"));
            foreach (var device in new[] { "BLUETOOTH", "WMI", "YUMA2", "WLAN", "HALOW" })
            {
                // Each variable is ZENLELIX_ plus the device name and points at the lowercased
                // file, e.g. ZENLELIX_HALOW at halow.
                Environment.SetEnvironmentVariable("ZENLELIX_" + device, Stub(device.ToLowerInvariant()));
            }
            // The wlan and halow files are written once and never deleted, unlike the bluetooth,
            // wmi and yuma2 files removed before each test.
            File.WriteAllLines(Stub("wlan"), new[]
            {
                "interface wlan0 zx0 Test Wireless Adapter",
                "network HomeNet 80 Infrastructure RSNA_PSK CCMP 6 home-secret",
                "bss 0a1b2c3d4e5f 2437000 75",
                "bss 0a1b2c3d4e60 2484000 40",
                "bss 0a1b2c3d4e61 5180000 90",
                "network OpenCafe 55 Infrastructure IEEE80211_Open None 11 -"
            });
            File.WriteAllLines(Stub("halow"), new[]
            {
                "serial EM130-000123",
                "version 1.4.2",
                "country UnitedStates",
                "power 20",
                "ap BRIMETO-SX12-307123456 0c:bf:74:00:00:01 46 -60 Wpa2 <DEFAULT_DEVICE_PASSWORD>",
                "ap Office 0c:bf:74:00:00:02 47 -75 Wpa2 office-key",
                "ap Hidden 0c:bf:74:00:00:03 0 -70 Wpa2 hidden-key",
                "cca 1 1 0.25 902500 2",
                "cca 3 2 0.10 903500 1"
            });
        }

        protected HardwareTest()
        {
            // The false argument lets the delete pass when the tree is absent, as before the first
            // test.
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Registry.LocalMachine.DeleteSubKeyTree("HARDWARE", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Brimeto", false);
            // The USB enumeration key is recreated empty, so each test sees it present but bare.
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USB").Close();
            File.Delete(Stub("bluetooth"));
            File.Delete(Stub("wmi"));
            File.Delete(Stub("yuma2"));
        }

        protected static string Stub(string name)
        {
            return Path.Combine(Folder, name);
        }

        protected static void SetValues(RegistryKey root, string path, params (string Name, object Value)[] values)
        {
            using (var key = root.CreateSubKey(path))
            {
                foreach (var value in values)
                {
                    key.SetValue(value.Name, value.Value);
                }
            }
        }

        /// <summary>
        /// Runs one provider's discovery and returns the typed devices it handed over.
        /// </summary>
        internal static List<T> Discover<T>(IDeviceProvider<T> provider)
        {
            var found = new List<T>();
            // Each info is converted at once. The list holds only what was raised before
            // DiscoverDevices returned.
            provider.DeviceDiscovered += (sender, info) => found.Add(provider.GetDevice(info));
            provider.DiscoverDevices();
            return found;
        }
    }
}
