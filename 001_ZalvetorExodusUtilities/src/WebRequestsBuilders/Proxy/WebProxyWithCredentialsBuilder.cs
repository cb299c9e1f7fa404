/*
 * Extends the URI-only proxy builder by attaching the stored username and password to each proxy
 * it builds.
 */
using System;
using System.Net;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders.Proxy
{
    public class WebProxyWithCredentialsBuilder : WebProxyBuilder
    {
        private readonly string _username;
        private readonly string _password;

        public WebProxyWithCredentialsBuilder(Uri proxyUri, string username, string password) : base(proxyUri)
        {
            _username = username;
            _password = password;
        }

        public override WebProxy Construct()
        {
            var proxy = base.Construct();
            // A new NetworkCredential is attached to the proxy the base class creates on each
            // call.
            proxy.Credentials = new NetworkCredential(_username, _password);
            return proxy;
        }
    }
}
