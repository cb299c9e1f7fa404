/*
 * Takes the default WebHttpBinding from the plain builder and points it at a fixed proxy URI.
 */
using System;
using System.ServiceModel;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders.WebBinding
{
    public class WithProxy : IWebBindingBuilder
    {
        private readonly NoProxy _noProxyBinding;
        private readonly Uri _proxyUri;

        public WithProxy(NoProxy noProxyBinding, Uri proxyUri)
        {
            _noProxyBinding = noProxyBinding;
            _proxyUri = proxyUri;
        }

        public WebHttpBinding Construct()
        {
            var webHttpBinding = _noProxyBinding.Construct();

            // The default proxy must be turned off, or the binding ignores ProxyAddress.
            webHttpBinding.UseDefaultWebProxy = false;
            webHttpBinding.ProxyAddress = _proxyUri;

            return webHttpBinding;
        }
    }
}
