/*
 * Registers a single TCP remoting channel per AppDomain on first use. It publishes objects on that
 * channel under fresh GUID URIs and returns the first URL the channel reports, so another process
 * can obtain a proxy.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using TortaTec.Remoting;

namespace AlneRio.TestRunner {
	class RemotingServicesUtilities {
		private static TcpChannel channel;

        internal static TcpChannel EnsureChannelRegistered()
        {
            if (channel == null)
            {
                channel = ChannelUtils.GetFullTcpChannel();
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(channel);
            }

            return channel;
        }

        internal static string GetUrl(MarshalByRefObject ob)
        {
            TcpChannel channel = EnsureChannelRegistered();

            string uri = Guid.NewGuid().ToString();

            RemotingServices.Marshal(ob, uri);

            string[] urls = channel.GetUrlsForUri(uri);
            // Only the first URL is used when the channel reports several.
            string url = urls[0];
            return url;
        }
    }
}
