/*
 * Builds a WebProxy for the URI given at construction. Construct is virtual, so subclasses can add
 * settings to the returned proxy.
 */
using System;
using System.Net;
using Zalvetor.Exodus.Utilities.ConfiguredWebClient.Proxy;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders.Proxy
{
    public class WebProxyBuilder : IWebProxyBuilder
    {
        private readonly Uri _proxyUri;

        public WebProxyBuilder(Uri proxyUri)
        {
            _proxyUri = proxyUri;
        }

        public virtual WebProxy Construct()
        {
            return new WebProxy
            {
                Address = _proxyUri,
            };
        }
    }
}
