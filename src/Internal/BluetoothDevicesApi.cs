/*
 * P/Invoke declarations that copy the Win32 Bluetooth structs, plus one search that walks
 * BluetoothFindFirstDevice and BluetoothFindNextDevice over a single reused info struct. Each
 * device found becomes a BluetoothDevice tagged BluetoothScan, with an empty Ports list and
 * IsPaired left false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Brimeto.Zenlelix.IO.Internal
{
    /// <summary>
    /// Wrapper over the Windows Bluetooth API. The search catches exceptions, so a missing DLL or
    /// entry point reads as no devices rather than throwing.
    /// </summary>
    internal static class BluetoothDevicesApi
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct BLUETOOTH_DEVICE_SEARCH_PARAMS
        {
            /// <summary>
            /// The API reads dwSize to check which struct layout it was given, so it is set to the
            /// marshalled size before each search.
            /// </summary>
            public int dwSize;
            /// <summary>
            /// Plain bool fields in a sequential struct marshal as 4-byte Win32 BOOLs, which keeps
            /// this layout in line with the native struct.
            /// </summary>
            public bool fReturnAuthenticated;
            public bool fReturnRemembered;
            public bool fReturnUnknown;
            public bool fReturnConnected;
            public bool fIssueInquiry;
            public byte cTimeoutMultiplier;
            public IntPtr hRadio;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            /// <summary>
            /// Eight 16-bit fields in the same order as Win32 SYSTEMTIME; nothing reads them, but
            /// they must be there so szName lands at the right offset.
            /// </summary>
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BLUETOOTH_DEVICE_INFO
        {
            public int dwSize;
            public ulong Address;
            public uint ulClassofDevice;
            public bool fConnected;
            public bool fRemembered;
            public bool fAuthenticated;
            public SYSTEMTIME stLastSeen;
            public SYSTEMTIME stLastUsed;
            /// <summary>
            /// The name is stored inline as a fixed buffer of 248 UTF-16 characters, because the
            /// struct is declared Unicode.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;
        }

        [DllImport("BluetoothAPIs.dll", SetLastError = true)]
        private static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS searchParams, ref BLUETOOTH_DEVICE_INFO deviceInfo);

        [DllImport("BluetoothAPIs.dll", SetLastError = true)]
        private static extern bool BluetoothFindNextDevice(IntPtr find, ref BLUETOOTH_DEVICE_INFO deviceInfo);

        [DllImport("BluetoothAPIs.dll", SetLastError = true)]
        private static extern bool BluetoothFindDeviceClose(IntPtr find);

        /// <summary>
        /// Runs an inquiry on all radios and returns every device in range, with its address as
        /// the 12 upper-case hex digits the registry list uses.
        /// </summary>
        internal static IEnumerable<IBluetoothDevice> GetBluetoothDevices()
        {
            var devices = new List<IBluetoothDevice>();
            try
            {
                var searchParams = new BLUETOOTH_DEVICE_SEARCH_PARAMS
                {
                    dwSize = Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_SEARCH_PARAMS)),
                    fReturnAuthenticated = true,
                    fReturnRemembered = true,
                    fReturnUnknown = true,
                    fReturnConnected = true,
                    fIssueInquiry = true,
                    cTimeoutMultiplier = 2
                };
                var deviceInfo = new BLUETOOTH_DEVICE_INFO { dwSize = Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_INFO)) };
                var find = BluetoothFindFirstDevice(ref searchParams, ref deviceInfo);
                // A zero handle means the search found nothing or failed; either way the empty
                // list is returned.
                if (find == IntPtr.Zero)
                {
                    return devices;
                }
                // FindFirst has already filled deviceInfo with the first device, so the body runs
                // once before FindNext is asked for another.
                do
                {
                    // X12 pads to twelve upper-case hex digits, e.g. 0x1A2B becomes
                    // "000000001A2B".
                    devices.Add(new BluetoothDevice(deviceInfo.szName, deviceInfo.Address.ToString("X12"), LinkType.BluetoothScan));
                } while (BluetoothFindNextDevice(find, ref deviceInfo));
                BluetoothFindDeviceClose(find);
            }
            catch (Exception)
            {
            }
            // When an exception is caught part-way, the devices added before it are still
            // returned.
            return devices;
        }
    }
}
