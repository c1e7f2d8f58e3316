using System;
using System.Reactive.Concurrency;
using JetBrains.Annotations;
using log4net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Src;
using Brarovo.Framework.Windows;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Exceptions;
using Brarovo.Softphone.Shared.Extensions;
using Brarovo.Softphone.Wrappers;
using System.Runtime.Remoting;

namespace Brarovo.Softphone
{
	/// <summary>
	/// Factory methods for IPhone instances.
	/// </summary>
	public static class PhoneFactory
	{
		/// <summary>
		/// Create and connect to phone server.
		/// </summary>
		/// <param name="serverAddress">Remote phone server address.</param>
		/// <param name="port">Remote phone server port.</param>
		/// <param name="login">Phone login.</param>
		/// <param name="password">Phone secret.</param>
		/// <param name="useSpecifiedPorts">Use the specified port range for RTP.</param>
		/// <param name="minPort">RTP port range start.</param>
		/// <param name="maxPort">RTP port range end.</param>
		/// <param name="natTraversalMethod">Type of NAT traversal support.</param>
		/// <param name="natTraversalServerAddress">Specifies the address and port number of the NAT traversal server.</param>
		/// <param name="useAutoNatDetect">Use for querying SIP server for NAT detection.</param>
		/// <param name="expirationTime">Registration expiration time (sec).</param>
		/// <param name="keepAliveMode">"Keep auth connection" mode.</param>
		/// <param name="keepAliveInterval">Keep auth connection interval.</param>
		/// <param name="audioDevicesDetectionTimeout">The duration of audio devices detection.</param>
		/// <param name="connectionTimeout">Connection timeout.</param>
		/// <param name="logsPath">Host logs path.</param>
		/// <param name="enableOzekiLog">Allowed ozeki logging</param>
		/// <param name="callbackScheduler">The event scheduler.</param>
		/// <exception cref="ArgumentNullException">Key properties are null.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Some properties are not correct.</exception>
		/// <exception cref="RegisterException">Remote server reject registration.</exception>
		/// <exception cref="ConnectionException">Connection error occurs.</exception>
		/// <exception cref="TimeoutException">Connection timeout occur.</exception>
		[PublicAPI]
		public static IPhone Create(
			[NotNull] string serverAddress,
			int port,
			[NotNull] string login,
			[NotNull] string password,
			bool useSpecifiedPorts,
			[CanBeNull] int? minPort,
			[CanBeNull] int? maxPort,
			NatTraversalMethod natTraversalMethod,
			[NotNull] string natTraversalServerAddress,
			bool useAutoNatDetect,
			int expirationTime,
			KeepAliveMode keepAliveMode,
			int keepAliveInterval,
			TimeSpan audioDevicesDetectionTimeout,
			TimeSpan connectionTimeout,
			bool enableOzekiLog,
			[NotNull] string logsPath,
			[NotNull] IScheduler callbackScheduler)
		{
			// Validation of these values happens in PhoneSettings; the documented argument
			// exceptions come from there.
			var settings = new PhoneSettings(
				serverAddress,
				port,
				login,
				password,
				useSpecifiedPorts,
				minPort,
				maxPort,
				natTraversalMethod,
				natTraversalServerAddress,
				useAutoNatDetect,
				expirationTime,
				keepAliveMode,
				keepAliveInterval,
				audioDevicesDetectionTimeout,
				connectionTimeout,
				enableOzekiLog);
			// The hosting service is reachable only through the returned phone: disposing the
			// phone disposes it, and a failed start disposes it here.
			var phoneHostingService = new PhoneHostingService(settings, logsPath, callbackScheduler);
			try
			{
				// Blocks until a host process has started and connected.
				return phoneHostingService.Start();
			}
			catch (Exception)
			{
				phoneHostingService.Dispose();
				throw;
			}
		}
	}
}
