/*
 * The constructor checks each string argument for null, then each numeric and time value for its
 * range. A failed check throws ArgumentNullException or ArgumentOutOfRangeException named after
 * the failing parameter. Only after all checks pass does it keep the six values the properties
 * expose; the rest are dropped.
 */
using System;
using JetBrains.Annotations;

namespace Brarovo.Softphone.Shared
{
	/// <summary>
	/// Validated settings of a phone, handed to the host process; it keeps those that the
	/// stand-in SIP stack uses.
	/// </summary>
	[Serializable]
	public sealed class PhoneSettings
	{
		public PhoneSettings(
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
			bool enableOzekiLog)
		{
			if (serverAddress == null)
				throw new ArgumentNullException(nameof(serverAddress));
			if (login == null)
				throw new ArgumentNullException(nameof(login));
			if (password == null)
				throw new ArgumentNullException(nameof(password));
			if (natTraversalServerAddress == null)
				throw new ArgumentNullException(nameof(natTraversalServerAddress));
			// Valid ports run from 1 to 65535, so 0 and 65536 are refused.
			Check(port >= 1 && port <= 65535, nameof(port), port);
			if (useSpecifiedPorts)
			{
				// A missing port compares false, so it is refused too.
				Check(minPort >= 1 && minPort <= 65535, nameof(minPort), minPort);
				// Equal bounds pass, so 10000 and 10000 give a one-port range. A minPort of 20000
				// with a maxPort of 10000 fails here, naming maxPort.
				Check(maxPort >= minPort && maxPort <= 65535, nameof(maxPort), maxPort);
			}
			Check(expirationTime > 0, nameof(expirationTime), expirationTime);
			Check(keepAliveInterval > 0, nameof(keepAliveInterval), keepAliveInterval);
			// Zero is allowed for both timeouts; only negative spans are refused.
			Check(audioDevicesDetectionTimeout >= TimeSpan.Zero, nameof(audioDevicesDetectionTimeout), audioDevicesDetectionTimeout);
			Check(connectionTimeout >= TimeSpan.Zero, nameof(connectionTimeout), connectionTimeout);
			this.ServerAddress = serverAddress;
			this.Port = port;
			this.Login = login;
			this.Password = password;
			this.ConnectionTimeout = connectionTimeout;
			this.EnableOzekiLog = enableOzekiLog;
		}

		public string ServerAddress { get; }
		public int Port { get; }
		public string Login { get; }
		public string Password { get; }
		public TimeSpan ConnectionTimeout { get; }
		public bool EnableOzekiLog { get; }

		/// <summary>
		/// The rejected value is passed along, so the exception carries it as ActualValue.
		/// </summary>
		private static void Check(bool valid, string name, object value)
		{
			if (!valid)
				throw new ArgumentOutOfRangeException(name, value, "The value is out of range.");
		}
	}
}
