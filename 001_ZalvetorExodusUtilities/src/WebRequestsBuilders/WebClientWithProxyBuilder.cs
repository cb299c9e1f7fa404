/*
 * Creates a WebClient whose Proxy comes from an injected proxy builder. This lets the caller
 * choose a plain or a credentialed proxy.
 */
using System.Net;
using Zalvetor.Exodus.Utilities.ConfiguredWebClient.Proxy;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders
{
    public class WebClientWithProxyBuilder : IWebClientBuilder
    {
        private readonly IWebProxyBuilder _proxyBuilder;

        public WebClientWithProxyBuilder(IWebProxyBuilder proxyBuilder)
        {
            _proxyBuilder = proxyBuilder;
        }

        public WebClient Construct()
        {
            // Calls the proxy builder again for every client rather than reusing one proxy.
            return ConfigureWebClient(_proxyBuilder);
        }

        private static WebClient ConfigureWebClient(IWebProxyBuilder proxyBuilder)
        {
            return new WebClient
            {
                Proxy = proxyBuilder.Construct()
            };
        }
    }
}
