/*
 * Builds a default WebHttpBinding with no proxy settings changed.
 */
using System.ServiceModel;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders.WebBinding
{
    public class NoProxy : IWebBindingBuilder
    {
        public WebHttpBinding Construct()
        {
            return new WebHttpBinding();
        }
    }
}
