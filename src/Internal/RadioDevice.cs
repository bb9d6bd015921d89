namespace Brimeto.Zenlelix.IO.Internal
{
    internal class RadioDevice : IRadioDevice
    {
        public RadioDevice(string name, int port)
        {
            Name = name;
            Port = port;
        }

        public string Name { get; }

        public int Port { get; }

        public LinkType LinkType => LinkType.Radio;
    }

    /// <summary>
    /// The radio in the Yuma 2 radio bay, whose power is switched through the bay API.
    /// </summary>
    internal class SwitchableRadioDevice : RadioDevice, ISwitchableRadioDevice
    {
        public SwitchableRadioDevice(string name, int port) : base(name, port)
        {
        }

        public bool IsOn
        {
            get => BrimetoRt71GApi.IsRadioOn();
            set => BrimetoRt71GApi.ActivateRadio(value);
        }
    }
}
