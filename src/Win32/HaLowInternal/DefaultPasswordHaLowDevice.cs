/*
 * Passes the access point to the HaLowDevice base and stores the given passphrase in the inherited
 * defaultpassword field.
 */
namespace Brimeto.Zenlelix.IO.Win32.HaLowInternal
{
    class DefaultPasswordHaLowDevice : HaLowDevice
    {
        public DefaultPasswordHaLowDevice(AccessPoint ap, string defaultpassphrase)
            : base(ap)
        {
            defaultpassword = defaultpassphrase;
        }
    }
}
