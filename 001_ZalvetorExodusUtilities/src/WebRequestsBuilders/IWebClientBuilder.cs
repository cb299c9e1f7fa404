/*
 * Contract for objects that create a WebClient when Construct is called.
 */
using System.Net;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders
{
    public interface IWebClientBuilder
    {
        WebClient Construct();
    }
}
