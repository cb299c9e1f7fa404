/*
 * Strategy that applies credentials, or none, to a WCF channel factory and returns it.
 */
using System.ServiceModel;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders.WebChannel
{
    public interface ICredentialsStrategy
    {
        ChannelFactory<TChannel> ApplyCredentials<TChannel>(ChannelFactory<TChannel> channelFactory);
    }
}
