/*
 * Holds the enums and records that the device interfaces share: connection state, cipher, update
 * rate, regulatory domain, clear channel assessment and BSSID entries. It also holds the link
 * status classes for HaLow and Wi-Fi, whose properties are fixed at construction.
 */
using System.Net;

namespace Brimeto.Zenlelix.IO
{
    public enum ConnectionState
    {
        /// <summary>
        /// Any is the default value, 0. AccessPoint.MapState returns it for statuses that must not
        /// replace the stored state.
        /// </summary>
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
        Unknown
    }

    /// <summary>
    /// How a device's connection status is refreshed: only on events, or also by polling.
    /// </summary>
    public enum UpdateRate
    {
        None,
        Normal,
        /// <summary>
        /// Manual and Automatic are aliases with the same values as None and Normal, so Manual ==
        /// None and Automatic == Normal.
        /// </summary>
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

    /// <summary>
    /// A device's connection state, with the details of its link where the device read them.
    /// </summary>
    public abstract class LinkStatus
    {
        /// <summary>
        /// One constructor feeds both subclasses. They have no state of their own and only pass
        /// their arguments through.
        /// </summary>
        protected LinkStatus(ConnectionState state, IPAddress ipAddress, int channel, uint signalQuality, long bitsPerSecond)
        {
            ConnectionState = state;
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

    public class HaLowConnectionStatus : LinkStatus
    {
        /// <summary>
        /// Used for a bare state. IPAddress is null and channel, signal quality and bit rate are
        /// all zero.
        /// </summary>
        public HaLowConnectionStatus(ConnectionState state) : base(state, null, 0, 0, 0)
        {
        }

        public HaLowConnectionStatus(ConnectionState state, IPAddress ipAddress, int channel, uint signalQuality, long bitsPerSecond)
            : base(state, ipAddress, channel, signalQuality, bitsPerSecond)
        {
        }
    }

    public class WifiConnectionStatus : LinkStatus
    {
        public WifiConnectionStatus(ConnectionState state) : base(state, null, 0, 0, 0)
        {
        }

        public WifiConnectionStatus(ConnectionState state, IPAddress ipAddress, int channel, uint signalQuality, long bitsPerSecond)
            : base(state, ipAddress, channel, signalQuality, bitsPerSecond)
        {
        }
    }
}
