/*
 * Creates a plain WebClient with default settings on each Construct call.
 */
using System.Net;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders
{
    public class WebClientBuilder : IWebClientBuilder
    {
        public WebClient Construct()
        {
            return new WebClient();
        }
    }
}
