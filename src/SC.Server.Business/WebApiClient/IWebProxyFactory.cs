/*
 * Hands out a System.Net IWebProxy; implementations decide which proxy that is.
 */
using System.Net;

namespace SC.Server.Business.WebApiClient
{
    public interface IWebProxyFactory
    {
        IWebProxy GetWebProxy();
    }
}
