using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Brimeto.Zenlelix.IO
{
    /// <summary>
    /// Called while a connect waits, so that a user interface can keep handling its messages.
    /// </summary>
    public delegate void ApplicationDoEvents();

    public interface IBluetoothDevice : IDeviceInfo
    {
        /// <summary>
        /// The 12 upper-case hex digits of the device address.
        /// </summary>
        string Address { get; }

        /// <summary>
        /// The numbers of the COM ports the device is reached through.
        /// </summary>
        List<int> Ports { get; }

        bool IsPaired { get; set; }
    }

    public interface IRadioDevice : IDeviceInfo
    {
        int Port { get; }
    }

    /// <summary>
    /// A radio whose power can be switched, like the one in the Yuma 2 radio bay.
    /// </summary>
    public interface ISwitchableRadioDevice : IRadioDevice
    {
        bool IsOn { get; set; }
    }

    public interface INetworkDevice : IDeviceInfo
    {
        IPEndPoint RemoteEP { get; }

        NetworkInterface SourceIf { get; }
    }

    public interface IWifiDevice : IDeviceInfo
    {
        WifiConnectionStatus ConnectionStatus { get; }
        UpdateRate ConnectionStatusUpdateRate { get; set; }
        string DefaultPassword { get; }
        Encryption Encryption { get; }
        List<BSSID> BSSIDs { get; }
        void Connect(ApplicationDoEvents doEventsDelegate, Func<string> requestKey);
        void Disconnect();
    }

    public interface IHaLowDevice : IDeviceInfo
    {
        HaLowConnectionStatus ConnectionStatus { get; }
        UpdateRate ConnectionStatusUpdateRate { get; set; }
        Encryption Encryption { get; }
        int Channel { get; }
        string MAC { get; }
        string DefaultPassword { get; }
        void Connect(ApplicationDoEvents doEventsDelegate, Func<string> requestKey);
        void Disconnect();
        void Reset();
        void SetTransmitPower(uint power);
        void SetRegulatoryDomain(RegulatoryDomain domain);
        void ClearChannelAssessment();
    }

    public interface IHaLowModuleDevice : IDeviceInfo
    {
        string SerialNumber { get; }
        string Region { get; }
        void Reset();
        void SetTransmitPower(uint power);
        void SetRegulatoryDomain(RegulatoryDomain domain);
        void ClearChannelAssessment();
        List<ChannelAssessment> ClearChannelAssessmentResult { get; }
    }
}
