/*
 * Contract for objects that build a WebProxy when Construct is called.
 */
using System.Net;

namespace Zalvetor.Exodus.Utilities.ConfiguredWebClient.Proxy
{
    public interface IWebProxyBuilder
    {
        WebProxy Construct();
    }
}
