using System;
using System.Configuration;
using System.Net;

namespace SC.Server.Business.WebApiClient
{
    /// <summary>
    /// The web proxy named by the setting ProxyAddress; none when the setting is empty.
    /// </summary>
    public class WebProxyFactory : IWebProxyFactory
    {
        private const string ProxyAddressSetting = "ProxyAddress";

        public IWebProxy GetWebProxy()
        {
            string address = ConfigurationManager.AppSettings[ProxyAddressSetting];
            // A missing or empty ProxyAddress setting means no proxy object at all.
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            // The setting must be an absolute URI, or the Uri constructor throws on every call. A
            // new proxy is built on each call.
            return new WebProxy(new Uri(address));
        }
    }
}
