using System.Collections;
using System.Reflection.Emit;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Contexts;

namespace TortaTec.Remoting {
	/// <summary>
	/// Provides various utilities for working with channels.
	/// </summary>
	internal class ChannelUtils {

		/// <summary>
		/// Get a TCP channel configured to support remote servers that expose
		/// non-primitive types.
		/// </summary>
		public static TcpChannel GetFullTcpChannel() {
			// Setup properties in a channel-independent way:
			IDictionary properties = new Hashtable();
			// An empty name keeps this channel from clashing with other registered channels, since
			// remoting requires channel names to be unique.
			properties["name"] = "";
			// Port 0 lets the OS pick a free port, so several processes can open callback channels
			// without fixed-port conflicts.
			properties["port"] = 0; // anonymous port
			// Binding to loopback means only connections from the same machine reach this channel.
			properties["bindTo"] = "127.0.0.1";
			return GetFullTcpChannel(properties);
		}

		/// <summary>
		/// Get a TCP channel configured to support remote servers that expose
		/// non-primitive types.
		/// </summary>
		public static TcpChannel GetFullTcpChannel(IDictionary properties) {
			// The client side uses binary formatting to match the binary server sink below.
			BinaryClientFormatterSinkProvider clientFormatterSinkProvider =
				new BinaryClientFormatterSinkProvider();

			// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/P_System_Runtime_Remoting_Channels_BinaryServerFormatterSinkProvider_TypeFilterLevel.asp
			BinaryServerFormatterSinkProvider
				serverFormatterSinkProvider;

			// Runtimes without the property-taking constructor throw RemotingException here. They
			// get the default provider instead, and callbacks carrying non-primitive types then
			// fail.
			try {
				// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/M_System_Runtime_Remoting_Channels_BinaryServerFormatterSinkProvider__ctor_2.asp
				IDictionary	binaryServerFormatterSinkProviderProperties =
					new Hashtable();
				// "Full" lets the server sink deserialize non-primitive types, such as object
				// references passed back for callbacks. The default level rejects them.
				binaryServerFormatterSinkProviderProperties["typeFilterLevel"] = "Full";
				// The constructor requires a capabilities collection; an empty one adds none.
				ICollection whatCapabilitiesDoesThisProviderHave = new ArrayList();

				serverFormatterSinkProvider = new BinaryServerFormatterSinkProvider(
					binaryServerFormatterSinkProviderProperties,
					whatCapabilitiesDoesThisProviderHave);
			} catch (RemotingException) {
				// This implementation of .NET doesn't support extended channel
				// properties on BinaryServerFormatterSinkProvider. Fallback to
				// default constructor (will raise remoting exception when
				// trying to call back when no properties given).
				serverFormatterSinkProvider = new BinaryServerFormatterSinkProvider();
			}

			// And create the channel:
			TcpChannel channel = new TcpChannel(
				properties,
				clientFormatterSinkProvider,
				serverFormatterSinkProvider);
			// The channel is returned unregistered; the caller decides when to register it.
			return channel;
		}

		/// <summary>
		/// Get a HTTP channel configured to support remote servers that expose
		/// non-primitive types.
		/// </summary>
		public static HttpChannel GetFullHttpChannel(IDictionary properties) {
			// Setup properties for custom channel:
			SoapClientFormatterSinkProvider clientFormatterSinkProvider =
				new SoapClientFormatterSinkProvider();

			// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/P_System_Runtime_Remoting_Channels_BinaryServerFormatterSinkProvider_TypeFilterLevel.asp
			SoapServerFormatterSinkProvider
				serverFormatterSinkProvider;

			// This mirrors the TCP variant with SOAP formatting; the same fallback applies.
			try {
				// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/M_System_Runtime_Remoting_Channels_BinaryServerFormatterSinkProvider__ctor_2.asp
				IDictionary	serverFormatterSinkProviderProperties =
					new Hashtable();
				serverFormatterSinkProviderProperties["typeFilterLevel"] = "Full";
				ICollection whatCapabilitiesDoesThisProviderHave = new ArrayList();

				serverFormatterSinkProvider = new SoapServerFormatterSinkProvider(
					serverFormatterSinkProviderProperties,
					whatCapabilitiesDoesThisProviderHave);
			} catch (RemotingException) {
				// This implementation of .NET doesn't support extended channel
				// properties on SoapServerFormatterSinkProvider. Fallback to
				// default constructor (will raise remoting exception when
				// trying to call back when no properties given).
				serverFormatterSinkProvider = new SoapServerFormatterSinkProvider();
			}

			// And create the channel:
			HttpChannel channel = new HttpChannel(
				properties,
				clientFormatterSinkProvider,
				serverFormatterSinkProvider);
			return channel;
		}
	}
}
