using System;
using System.Threading;

namespace Brimeto.Zenlelix.IO.Win32
{
    /// <summary>
    /// Samples a growing count once a second while started and keeps the last increase per second.
    /// Each sample passes the new rate to the update callback.
    /// </summary>
    internal class PerSecondCounter
    {
        private readonly Func<long> _sampler;
        private readonly Action<long> _onUpdate;
        private readonly Timer _timer;
        private long _lastSample;
        private long _perSecond;

        public PerSecondCounter(Func<long> sampler, Action<long> onUpdate)
        {
            _sampler = sampler;
            _onUpdate = onUpdate;
            _timer = new Timer(OnTick);
        }

        public void Start()
        {
            _lastSample = _sampler();
            _timer.Change(1000, 1000);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _perSecond = 0;
        }

        public long GetLongPerSecond()
        {
            return Interlocked.Read(ref _perSecond);
        }

        private void OnTick(object state)
        {
            var sample = _sampler();
            Interlocked.Exchange(ref _perSecond, sample - _lastSample);
            _lastSample = sample;
            _onUpdate(_perSecond);
        }
    }
}
