/*
 * Holds the credentials entered for an access point connection, and AccessPoint.Connect reads only
 * Password from it. Process throws ArgumentException when IsPasswordRequired is true and Password
 * is null or empty, and otherwise returns true.
 */
using System;

namespace Brimeto.Zenlelix.IO.Win32.HaLowInternal
{
    internal class AuthRequest
    {
        public AuthRequest(AccessPoint ap)
        {

        }

        public bool IsPasswordRequired { get; private set; }

        public bool IsUsernameRequired { get; private set; }

        public bool IsDomainSupported { get; private set; }

        public string Password { get; set; }

        public string Username { get; set; }

        public string Domain { get; set; }

        internal bool Process()
        {
            if (IsPasswordRequired && string.IsNullOrEmpty(Password))
            {
                throw new ArgumentException("Password is required!");
            }
            return true;
        }
    }
}
