using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MailEssentials.Utilities.WCF
{
    /// <summary>
    /// A channel made from a factory, closed (or aborted when faulted) on Dispose.
    /// </summary>
    public sealed class ClientChannel<T> : IDisposable
    {
        public ClientChannel(T channel)
        {
            Channel = channel;
        }

        public T Channel { get; private set; }

        public void Dispose()
        {
            var comm = Channel as ICommunicationObject;
            // A channel that is not a communication object has nothing to close.
            if (comm == null)
                return;
            // A faulted channel cannot be closed gracefully, so it is aborted instead.
            if (comm.State == CommunicationState.Faulted)
                comm.Abort();
            else
            {
                // Close failing with a communication error or timeout still releases the channel
                // through Abort; any other exception propagates from Dispose.
                try { comm.Close(); }
                catch (CommunicationException) { comm.Abort(); }
                catch (TimeoutException) { comm.Abort(); }
            }
        }
    }

    public static class ChannelFactoryExtensions
    {
        /// <summary>
        /// Opens a channel to the factory's endpoint.
        /// </summary>
        public static ClientChannel<T> GetClientChannel<T>(this IChannelFactory<T> factory)
        {
            // Only ChannelFactory<T> can create a channel to its own endpoint without an address
            // being passed.
            var channelFactory = factory as ChannelFactory<T>;
            if (channelFactory == null)
                throw new ArgumentException("The factory has no endpoint of its own", "factory");
            return new ClientChannel<T>(channelFactory.CreateChannel());
        }
    }
}
