// Stand-in for the types of the USB HaLow adapter's support library: only what the library uses.
namespace Brimeto.HaLowSupport.Types
{
    public enum SXResponse
    {
        SXSuccess,
        SXNoHaLowAdapterFound,
        SXCommandTimeout,
        SXCommandError,
        SXAccessDenied,
        SXInvalidArguments
    }

    public enum SecurityLevel
    {
        Open,
        Wpa,
        Wpa2,
        Wpa3
    }

    public enum Country
    {
        Europe,
        UnitedStates,
        Australia,
        NewZeland,
        Indonesia
    }

    public enum HaLowMode
    {
        CLIENT
    }

    public enum Connection
    {
        SXDISCONNECTED,
        SXCONNECTED,
        SXCONNECT_FAILED
    }

    public class ScanData
    {
        public string SSID { get; set; }
        public string Mac { get; set; }
        public int Channel { get; set; }
        public int RSSI { get; set; }
        public SecurityLevel Security { get; set; }
    }

    public class ConnectionInfo
    {
        public string SerialNumber { get; set; }
        public string Version { get; set; }
        public Country Country { get; set; }
        public string TxPower { get; set; }
        public HaLowMode Mode { get; set; }
        public Connection Connection { get; set; }
        public string Ssid { get; set; }
        public string BSsid { get; set; }
        public string Mac { get; set; }
        public string Channel { get; set; }
        public string Rssi { get; set; }
    }

    public class CcaInfo
    {
        public int Channel { get; set; }
        public int Bw { get; set; }
        public double Cca { get; set; }
        public int Frequency { get; set; }
        public int Rank { get; set; }
    }
}
