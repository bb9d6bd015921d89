using System.Net;

namespace Brimeto.Zenlelix.IO
{
    public enum ConnectionState
    {
        Any,
        Idle,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected,
        ReConnecting,
        LinkDown,
        OutOfRange,
        WrongPassword
    }

    public enum Encryption
    {
        None,
        WEP,
        TKIP,
        AES,
        Unknown,
        SECURITY_NONE = None
    }

    /// <summary>
    /// How a device's connection status is refreshed: only on events, or also by polling.
    /// </summary>
    public enum UpdateRate
    {
        None,
        Normal,
        Manual = None,
        Automatic = Normal
    }

    public enum RegulatoryDomain
    {
        Unknown,
        Europe,
        UnitedStates,
        Australia,
        United_States,
        United_States_DES,
        NewZealand,
        Indonesia
    }

    /// <summary>
    /// One channel's result of a clear channel assessment.
    /// </summary>
    public struct ChannelAssessment
    {
        public int Bandwidth;
        public int Channel;
        public double ChannelUsage;
        public int Frequency;
        public int Rank;
    }

    public struct BSSID
    {
        public uint Channel;
        public uint RSSI;
        public string MacAddress;
    }

    public class HaLowConnectionStatus
    {
        public HaLowConnectionStatus(ConnectionState state)
        {
            ConnectionState = state;
        }

        public HaLowConnectionStatus(ConnectionState state, IPAddress ipAddress, int channel, uint signalQuality, long bitsPerSecond)
            : this(state)
        {
            IPAddress = ipAddress;
            Channel = channel;
            SignalQuality = signalQuality;
            BitsPerSecond = bitsPerSecond;
        }

        public ConnectionState ConnectionState { get; }
        public IPAddress IPAddress { get; }
        public int Channel { get; }
        public uint SignalQuality { get; }
        public long BitsPerSecond { get; }
    }

    public class WifiConnectionStatus
    {
        public WifiConnectionStatus(ConnectionState state)
        {
            ConnectionState = state;
        }

        public WifiConnectionStatus(ConnectionState state, IPAddress ipAddress, uint channel, uint signalQuality, long bitsPerSecond)
            : this(state)
        {
            IPAddress = ipAddress;
            Channel = channel;
            SignalQuality = signalQuality;
            BitsPerSecond = bitsPerSecond;
        }

        public ConnectionState ConnectionState { get; }
        public IPAddress IPAddress { get; }
        public uint Channel { get; }
        public uint SignalQuality { get; }
        public long BitsPerSecond { get; }
    }
}
