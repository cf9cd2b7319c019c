using System.Configuration;
using System.Net.NetworkInformation;

namespace SC.Common
{
    /// <summary>
    /// The server's own domain: the settings DomainName (DNS) and NetBiosDomainName, else what the machine reports
    /// (its DNS domain; the NetBIOS name then defaults to its first label).
    /// </summary>
    public static class ClientHostInfo
    {
        public static bool IsInDomain()
        {
            return !string.IsNullOrEmpty(GetDomain());
        }

        public static string GetDomain()
        {
            string domain = ConfigurationManager.AppSettings["DomainName"];
            if (string.IsNullOrEmpty(domain))
            {
                domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            return domain == "(none)" ? string.Empty : domain;
        }

        public static string GetNetBiosDomain()
        {
            string domain = ConfigurationManager.AppSettings["NetBiosDomainName"];
            return string.IsNullOrEmpty(domain) ? GetDomain().Split('.')[0].ToUpperInvariant() : domain;
        }
    }
}
