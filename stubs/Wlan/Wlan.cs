// Stand-in for the types of the Windows WLAN service API: only what the library uses.
using System;

namespace Brimeto.Zenlelix.IO.Win32.WifiInternal
{
    internal static class Wlan
    {
        public enum WlanNotificationSource
        {
            ACM = 8
        }

        public enum WlanNotificationCodeAcm
        {
            BackgroundScanEnabled = 5,
            ScanComplete = 7,
            ConnectionStart = 9,
            ConnectionComplete = 10,
            Disconnecting = 20,
            Disconnected = 21
        }

        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int NotificationCode;
        }

        public struct WlanConnectionNotificationData
        {
            public string profileName;
        }

        public enum Dot11BssType
        {
            Infrastructure = 1,
            Independent = 2
        }

        public enum Dot11AuthAlgorithm
        {
            IEEE80211_Open = 1,
            IEEE80211_SharedKey = 2,
            WPA = 3,
            WPA_PSK = 4,
            RSNA_PSK = 7
        }

        public enum Dot11CipherAlgorithm
        {
            None = 0,
            TKIP = 2,
            CCMP = 4,
            WEP = 0x101
        }

        [Flags]
        public enum WlanAvailableNetworkFlags
        {
            Connected = 1
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            /// <summary>
            /// Here the array can have any length, and SSIDLength is set separately from it,
            /// whereas the native DOT11_SSID holds a fixed 32-byte buffer of which only SSIDLength
            /// bytes are used.
            /// </summary>
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
            public Dot11BssType dot11BssType;
            public uint wlanSignalQuality;
            public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
            public Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
            public WlanAvailableNetworkFlags flags;
        }

        public struct WlanBssEntry
        {
            public byte[] dot11Bssid;
            public uint chCenterFrequency;
            public uint linkQuality;
        }
    }
}
