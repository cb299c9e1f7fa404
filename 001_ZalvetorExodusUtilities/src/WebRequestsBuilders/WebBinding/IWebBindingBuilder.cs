using System.ServiceModel;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders.WebBinding
{
    public interface IWebBindingBuilder
    {
        /// <summary>
        /// Constructs the required object
        /// </summary>
        /// <returns></returns>
        WebHttpBinding Construct();
    }
}
