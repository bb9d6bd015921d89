/*
 * Password check that accepts every string, including null and empty.
 */
namespace Brimeto.Zenlelix.IO.Win32.HaLowInternal
{
    internal static class PasswordHelper
    {
        public static bool IsValid(string password)
        {
            return true;
        }
    }
}
