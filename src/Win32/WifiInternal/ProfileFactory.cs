/*
 * Builds a Windows WLAN profile XML string for one scanned network and a key. Generate takes the
 * network's SSID text, default cipher, default authentication algorithm and whether its BSS type
 * is Independent, and passes them to GenerateProfile. GenerateProfile appends the elements in a
 * fixed order and uses the small Map helpers to turn enum values into profile text. An unsupported
 * cipher or authentication value makes a helper throw ArgumentException, so no partial profile is
 * returned.
 */
using System;
using System.Text;
using System.Security;

namespace Brimeto.Zenlelix.IO.Win32.WifiInternal
{
    internal static class ProfileFactory
    {
        /// <summary>
        /// The ad hoc flag is true only for an Independent BSS type. Every other BSS type produces
        /// an infrastructure profile.
        /// </summary>
        internal static string Generate(Wlan.WlanAvailableNetwork network, string password)
        {
            // The SSID bytes are decoded as UTF-8 up to SSIDLength only, so unused bytes in the
            // fixed SSID buffer never reach the profile name.
            return GenerateProfile(WiFi.GetStringForSSID(network.dot11Ssid), password,
                network.dot11DefaultCipherAlgorithm, network.dot11DefaultAuthAlgorithm, (network.dot11BssType == Wlan.Dot11BssType.Independent));
        }

        /// <summary>
        /// The network name is used both as the profile name and as the SSID name. Both are escaped
        /// with SecurityElement.Escape so characters such as &amp; or &lt; cannot break the XML;
        /// for example "A&amp;B" is written as "A&amp;amp;B".
        /// </summary>
        private static string GenerateProfile(string networkName, string keyPhrase, Wlan.Dot11CipherAlgorithm enc, Wlan.Dot11AuthAlgorithm auth, bool adHoc)
        {
            var template = new StringBuilder();
            template.AppendLine(@"<?xml version=""1.0""?>");
            template.AppendLine(@"<WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">");
            template.AppendLine($@"<name>{SecurityElement.Escape(networkName)}</name>");
            template.AppendLine(@"<SSIDConfig>");
            template.AppendLine(@"<SSID>");
            template.AppendLine($@"<name>{SecurityElement.Escape(networkName)}</name>");
            template.AppendLine(@"</SSID>");
            template.AppendLine(@"<nonBroadcast>false</nonBroadcast>");
            template.AppendLine(@"</SSIDConfig>");
            // An ad hoc network gets connectionType IBSS with manual connectionMode. Any other
            // network gets ESS with auto mode.
            template.AppendLine($@"<connectionType>{MapToConnectionType(adHoc)}</connectionType>");
            template.AppendLine($@"<connectionMode>{MapToConnectionMode(adHoc)}</connectionMode>");
            template.AppendLine(@"<MSM>");
            template.AppendLine(@"<security>");
            template.AppendLine(@"<authEncryption>");
            // The helpers in this and the next line throw on unmapped values, which abandons the
            // builder before ToString is reached.
            template.AppendLine($@"<authentication>{MapToAuthMode(auth)}</authentication>");
            template.AppendLine($@"<encryption>{MapToEncType(enc)}</encryption>");
            template.AppendLine($@"<useOneX>false</useOneX>");  // We don't support 802.1X for now
            template.AppendLine(@"</authEncryption>");
            // A sharedKey block is written when authentication is not open, or when it is open
            // with WEP. Open with no cipher gets no key at all. For example, RSNA_PSK with CCMP
            // writes WPA2PSK/AES plus a sharedKey block.
            if (auth != Wlan.Dot11AuthAlgorithm.IEEE80211_Open || enc == Wlan.Dot11CipherAlgorithm.WEP)
            {
                template.AppendLine(@"<sharedKey>");
                template.AppendLine($@"<keyType>{MapToKeyType(enc, keyPhrase)}</keyType>");
                // With protected set to false, the keyMaterial below is stored as plain text
                // rather than as an encrypted blob.
                template.AppendLine(@"<protected>false</protected>");
                template.AppendLine($@"<keyMaterial>{SecurityElement.Escape(keyPhrase)}</keyMaterial>");
                template.AppendLine(@"</sharedKey>");
                if (enc == Wlan.Dot11CipherAlgorithm.WEP)
                {
                    // Only WEP profiles carry a keyIndex, and it is fixed at the first key slot.
                    template.AppendLine(@"<keyIndex>0</keyIndex>");
                }
            }
            template.AppendLine(@"</security>");
            template.AppendLine(@"</MSM>");
            template.AppendLine(@"</WLANProfile>");
            return template.ToString();
        }

        /// <summary>
        /// CCMP is written as "AES", which is the name the profile schema uses for that cipher.
        /// </summary>
        private static string MapToEncType(Wlan.Dot11CipherAlgorithm enc)
        {
            switch (enc)
            {
                case Wlan.Dot11CipherAlgorithm.WEP:
                    return "WEP";
                case Wlan.Dot11CipherAlgorithm.TKIP:
                    return "TKIP";
                case Wlan.Dot11CipherAlgorithm.CCMP:
                    return "AES";
                case Wlan.Dot11CipherAlgorithm.None:
                    return "none";
                default:
                    throw new ArgumentException($@"CipherAlgorithm {enc} not supported", nameof(enc));
            }
        }

        /// <summary>
        /// RSNA_PSK maps to "WPA2PSK". Values such as RSNA (enterprise WPA2) are not listed and
        /// throw.
        /// </summary>
        private static string MapToAuthMode(Wlan.Dot11AuthAlgorithm auth)
        {
            switch (auth)
            {
                case Wlan.Dot11AuthAlgorithm.IEEE80211_Open:
                    return "open";
                case Wlan.Dot11AuthAlgorithm.IEEE80211_SharedKey:
                    return "shared";
                case Wlan.Dot11AuthAlgorithm.WPA:
                    return "WPA";
                case Wlan.Dot11AuthAlgorithm.WPA_PSK:
                    return "WPAPSK";
                case Wlan.Dot11AuthAlgorithm.RSNA_PSK:
                    return "WPA2PSK";
                default:
                    throw new ArgumentException($@"Authentication {auth} not supported", nameof(auth));
            }
        }

        private static string MapToConnectionMode(bool adHoc)
        {
            return adHoc ? "manual" : "auto";
        }

        private static string MapToConnectionType(bool adHoc)
        {
            return adHoc ? "IBSS" : "ESS";
        }

        /// <summary>
        /// WEP keys are always typed networkKey. Any other key is typed networkKey only when it is
        /// exactly 64 characters long, so a 63-character key is a passPhrase. A null key gives
        /// passPhrase because the ?. yields null, not 64.
        /// </summary>
        private static string MapToKeyType(Wlan.Dot11CipherAlgorithm algorithm, string keyPhrase)
        {
            return (algorithm == Wlan.Dot11CipherAlgorithm.WEP || keyPhrase?.Length == 64) ? "networkKey" : "passPhrase";
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits and stops at the first zero byte. For
        /// example, {0x0a, 0x00, 0x0b} gives "0a".
        /// </summary>
        private static string GetHexString(byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                if (b == 0) break;   // stop at the first null byte
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }
    }
}
