namespace Brimeto.Zenlelix.IO.Win32.WifiInternal
{
    /// <summary>
    /// The credentials for one connect to an access point.
    /// </summary>
    internal class AuthRequest
    {
        public AuthRequest(AccessPoint ap)
        {
        }

        public string Password { get; set; }
    }
}
