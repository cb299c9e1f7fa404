/*
 * Credentials strategy that writes a stored username and password into the channel factory's
 * UserName credentials.
 */
using System.ServiceModel;

namespace Zalvetor.Exodus.Utilities.WebRequestsBuilders.WebChannel
{
    public class WithCredentials : ICredentialsStrategy
    {
        private readonly string _username;
        private readonly string _password;

        public WithCredentials(string username, string password)
        {
            _username = username;
            _password = password;
        }

        public ChannelFactory<TChannel> ApplyCredentials<TChannel>(ChannelFactory<TChannel> channelFactory)
        {
            // Changes the factory in place. It must run before the factory is opened, because WCF
            // credentials become read-only after that.
            channelFactory.Credentials.UserName.UserName = _username;
            channelFactory.Credentials.UserName.Password = _password;
            return channelFactory;
        }
    }
}
