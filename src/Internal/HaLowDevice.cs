using System;

namespace Brimeto.Zenlelix.IO.Internal
{
    /// <summary>
    /// Base of a HaLow access point device. The subclass sets ConnectionStatus as its access point
    /// reports changes.
    /// </summary>
    internal abstract class HaLowDevice : IHaLowDevice
    {
        protected HaLowDevice(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public LinkType LinkType => LinkType.HaLow;

        public HaLowConnectionStatus ConnectionStatus { get; protected set; }

        public abstract UpdateRate ConnectionStatusUpdateRate { get; set; }

        public abstract Encryption Encryption { get; }

        public abstract int Channel { get; }

        public abstract string MAC { get; }

        public abstract string DefaultPassword { get; }

        public abstract void Connect(ApplicationDoEvents doEventsDelegate, Func<string> requestKey);

        public abstract void Disconnect();

        public abstract void Reset();

        public abstract void SetTransmitPower(uint power);

        public abstract void SetRegulatoryDomain(RegulatoryDomain domain);

        public abstract void ClearChannelAssessment();

        /// <summary>
        /// The key used when the caller passed no key callback.
        /// </summary>
        protected string RequestKey()
        {
            return DefaultPassword;
        }
    }
}
