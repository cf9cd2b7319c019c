/*
 * Assorted host helpers: IPv4 comparison by numeric value, splitting of domain account names, the
 * machine's fully qualified name, the executable path of a systemd service, and a log call that
 * either stamps a message at Info or sends it to Debug. Validation's subnet-mask check also uses
 * ToNumber.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Configuration;

namespace SC.Common
{
    public static class Utility
    {
        private static readonly string[] unitFolders = { "/etc/systemd/system", "/lib/systemd/system", "/usr/lib/systemd/system" };

        public static int CompareIP(string ipA, string ipB)
        {
            // The arguments are compared in reverse, so sorting with this orders addresses from
            // highest to lowest; an unparsable address throws.
            return ToNumber(ipB).CompareTo(ToNumber(ipA));
        }

        internal static uint ToNumber(string ip)
        {
            byte[] bytes = IPAddress.Parse(ip.Trim()).MapToIPv4().GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        public static bool IsDomainUser(string account, out string userName, out string domain)
        {
            userName = account;
            domain = null;
            if (string.IsNullOrEmpty(account))
            {
                return false;
            }

            int slash = account.IndexOf('\\');
            if (slash > 0 && slash < account.Length - 1)
            {
                domain = account.Substring(0, slash);
                userName = account.Substring(slash + 1);
                return true;
            }

            int at = account.LastIndexOf('@');
            if (at > 0 && at < account.Length - 1)
            {
                userName = account.Substring(0, at);
                domain = account.Substring(at + 1);
                return true;
            }

            return false;
        }

        public static bool IsDomainUser(string account, out string userName, out string domain, out bool isGroup)
        {
            // A name alone cannot tell a group from a user; the directory lookup (ADHelper) decides that.
            isGroup = false;
            return IsDomainUser(account, out userName, out domain);
        }

        public static string GetFQDN()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            string domainName = properties.DomainName;
            string hostName = properties.HostName;
            // The domain is added only when it is known and is not already the host name's suffix;
            // for example, "srv01" in "corp.example" becomes "srv01.corp.example".
            if (string.IsNullOrEmpty(domainName) || domainName == "(none)" || hostName.EndsWith("." + domainName, StringComparison.OrdinalIgnoreCase))
            {
                return hostName;
            }
            return hostName + "." + domainName;
        }

        public static string GetServicePath(string serviceName)
        {
            foreach (string folder in unitFolders)
            {
                string unitFile = Path.Combine(folder, serviceName + ".service");
                if (File.Exists(unitFile))
                {
                    string execStart = File.ReadAllLines(unitFile).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("ExecStart="));
                    if (execStart != null)
                    {
                        // Drops systemd's exec prefixes. For a dotnet command the second word is
                        // returned, so "/usr/bin/dotnet /opt/app/Service.dll" gives
                        // "/opt/app/Service.dll"; otherwise the first word is returned.
                        string command = execStart.Substring("ExecStart=".Length).TrimStart('-', '@', '!', '+').Trim();
                        string[] parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        return parts.Length > 1 && Path.GetFileName(parts[0]) == "dotnet" ? parts[1] : parts[0];
                    }
                }
            }

            // Not installed as a unit: the service is this process, whose own config file is the service's.
            string configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            // The config path is the executable's path plus ".config", so cutting off that suffix
            // leaves the executable path.
            return configFile.Substring(0, configFile.Length - ".config".Length);
        }

        public static void LogServiceTimeMessage(bool isServiceTime, string format, params object[] args)
        {
            if (isServiceTime)
            {
                // The formatted text goes in as an argument, so any braces it contains are not
                // parsed a second time.
                Logger.Instance.Info("[Service time {0:yyyy-MM-dd HH:mm}] {1}", DateTime.Now, Logger.Format(format, args));
            }
            else
            {
                Logger.Instance.Debug(format, args);
            }
        }
    }
}
