/*
 * Exposes the single shared HaLow connection as a module device. Reads are forwarded directly, and
 * each command is sent through RetryWhileBusy so it is resent until the module stops answering
 * Busy.
 */
using System;
using System.Collections.Generic;
using Country = Brimeto.HaLowSupport.Types.Country;

namespace Brimeto.Zenlelix.IO.Win32.HaLowInternal
{
    internal class HaLowModuleDevice : Internal.HaLowModuleDevice
    {
        private IHaLowConnection _haLowConnection;

        internal HaLowModuleDevice() : base("EM130")
        {
            // HaLow.Instance is held as an IHaLowConnection, so every member here goes through
            // that interface.
            _haLowConnection = HaLow.Instance;
        }

        ~HaLowModuleDevice()
        {
        }

        public override string SerialNumber
        {
            get { return _haLowConnection.SerialNumber; }
        }

        public override string Region
        {
            get { return _haLowConnection.Region; }
        }

        public override void Reset()
        {
            // If the connection is null, the null-conditional call yields null, which is not Busy,
            // so the loop exits without sending anything.
            HaLowConnection.RetryWhileBusy(() => _haLowConnection?.Reset());
        }

        public override void SetTransmitPower(uint power)
        {
            HaLowConnection.RetryWhileBusy(() => _haLowConnection?.SetTxPower(power));
        }

        /// <summary>
        /// Both United States domains map to the same country. Any other domain throws
        /// ArgumentException inside the retry lambda on its first call, so nothing is sent and the
        /// exception leaves SetRegulatoryDomain.
        /// </summary>
        private Country RegulatoryDomainToCountry(RegulatoryDomain domain)
        {
            switch (domain)
            {
                case RegulatoryDomain.United_States:
                case RegulatoryDomain.United_States_DES:
                    return Country.UnitedStates;
                case RegulatoryDomain.NewZealand:
                    return Country.NewZeland;
                case RegulatoryDomain.Indonesia:
                    return Country.Indonesia;
                default:
                    throw new ArgumentException("Unknown regulatory domain.");
            }
        }

        public override void SetRegulatoryDomain(RegulatoryDomain domain)
        {
            HaLowConnection.RetryWhileBusy(() => _haLowConnection?.SetCountry(RegulatoryDomainToCountry(domain)));
        }

        public override void ClearChannelAssessment()
        {
            HaLowConnection.RetryWhileBusy(() => _haLowConnection.ClearChannelAssessment());
        }

        public override List<ChannelAssessment> ClearChannelAssessmentResult
        {
            get { return _haLowConnection.ClearChannelAssessmentResult; }
        }
    }
}
