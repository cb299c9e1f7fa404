/*
 * Credentials strategy that leaves the channel factory untouched and returns the same instance.
 */
using System.ServiceModel;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders.WebChannel
{
    public class NoCredentials : ICredentialsStrategy
    {
        public ChannelFactory<TChannel> ApplyCredentials<TChannel>(ChannelFactory<TChannel> channelFactory)
        {
            return channelFactory;
        }
    }
}
