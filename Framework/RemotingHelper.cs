using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using JetBrains.Annotations;

namespace Brarovo.Framework.Src
{
	/// <summary>
	/// Names and registers the IPC channels that processes of one product talk through.
	/// </summary>
	public static class RemotingHelper
	{
		public static string GetChannelName([NotNull] string name, int processId)
		{
			return $"{name}_{processId}";
		}

		/// <summary>
		/// The channel serves as well as calls, with the full type filter, since remote objects
		/// and observers are passed as arguments.
		/// </summary>
		public static IChannel CreateAndRegisterIpcChannel([NotNull] string channelName, bool exclusiveAddressUse)
		{
			var properties = new Hashtable
			{
				["name"] = channelName,
				["portName"] = channelName,
				["exclusiveAddressUse"] = exclusiveAddressUse
			};
			var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
			var channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
			ChannelServices.RegisterChannel(channel, false);
			return channel;
		}
	}
}
