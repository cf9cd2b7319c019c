/*
 * Syntax checks for e-mail addresses, dotted IPv4 addresses and subnet masks; null or empty input
 * returns false.
 */
using System.Text.RegularExpressions;

namespace SC.Common
{
    public static class Validation
    {
        private static readonly Regex emailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
        /// <summary>
        /// Accepts four dot-separated octets from 0 to 255 with no leading zeros, so "010" fails.
        /// </summary>
        private static readonly Regex ipv4Regex = new Regex(@"^(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)){3}$", RegexOptions.Compiled);

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrEmpty(email) && emailRegex.IsMatch(email);
        }

        public static bool IsValidIPAddress(string ip)
        {
            return !string.IsNullOrEmpty(ip) && ipv4Regex.IsMatch(ip);
        }

        public static bool IsValidSubnetMask(string mask)
        {
            if (!IsValidIPAddress(mask))
            {
                return false;
            }
            uint value = Utility.ToNumber(mask);
            uint inverted = ~value;
            return value != 0 && (inverted & (inverted + 1)) == 0;
        }
    }
}
