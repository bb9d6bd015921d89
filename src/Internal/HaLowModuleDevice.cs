using System.Collections.Generic;

namespace Brimeto.Zenlelix.IO.Internal
{
    /// <summary>
    /// Base of the HaLow radio module itself, as opposed to the access points it reaches.
    /// </summary>
    internal abstract class HaLowModuleDevice : IHaLowModuleDevice
    {
        protected HaLowModuleDevice(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public LinkType LinkType => LinkType.HaLowModule;

        public abstract string SerialNumber { get; }

        public abstract string Region { get; }

        public abstract void Reset();

        public abstract void SetTransmitPower(uint power);

        public abstract void SetRegulatoryDomain(RegulatoryDomain domain);

        public abstract void ClearChannelAssessment();

        public abstract List<ChannelAssessment> ClearChannelAssessmentResult { get; }
    }
}
