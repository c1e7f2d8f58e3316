using System;
using JetBrains.Annotations;

namespace Brarovo.Softphone.Shared
{
	/// <summary>
	/// Validated settings of a phone, handed to the host process.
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
			CheckPort(port, nameof(port));
			if (useSpecifiedPorts)
			{
				CheckPort(minPort, nameof(minPort));
				CheckPort(maxPort, nameof(maxPort));
				if (minPort > maxPort)
					throw new ArgumentOutOfRangeException(nameof(maxPort), maxPort, "The RTP port range ends before it starts.");
			}
			if (expirationTime <= 0)
				throw new ArgumentOutOfRangeException(nameof(expirationTime), expirationTime, "Must be positive.");
			if (keepAliveInterval <= 0)
				throw new ArgumentOutOfRangeException(nameof(keepAliveInterval), keepAliveInterval, "Must be positive.");
			if (audioDevicesDetectionTimeout < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(audioDevicesDetectionTimeout), audioDevicesDetectionTimeout, "Must not be negative.");
			if (connectionTimeout < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(connectionTimeout), connectionTimeout, "Must not be negative.");
			this.ServerAddress = serverAddress;
			this.Port = port;
			this.Login = login;
			this.Password = password;
			this.UseSpecifiedPorts = useSpecifiedPorts;
			this.MinPort = minPort;
			this.MaxPort = maxPort;
			this.NatTraversalMethod = natTraversalMethod;
			this.NatTraversalServerAddress = natTraversalServerAddress;
			this.UseAutoNatDetect = useAutoNatDetect;
			this.ExpirationTime = expirationTime;
			this.KeepAliveMode = keepAliveMode;
			this.KeepAliveInterval = keepAliveInterval;
			this.AudioDevicesDetectionTimeout = audioDevicesDetectionTimeout;
			this.ConnectionTimeout = connectionTimeout;
			this.EnableOzekiLog = enableOzekiLog;
		}

		public string ServerAddress { get; }
		public int Port { get; }
		public string Login { get; }
		public string Password { get; }
		public bool UseSpecifiedPorts { get; }
		public int? MinPort { get; }
		public int? MaxPort { get; }
		public NatTraversalMethod NatTraversalMethod { get; }
		public string NatTraversalServerAddress { get; }
		public bool UseAutoNatDetect { get; }
		public int ExpirationTime { get; }
		public KeepAliveMode KeepAliveMode { get; }
		public int KeepAliveInterval { get; }
		public TimeSpan AudioDevicesDetectionTimeout { get; }
		public TimeSpan ConnectionTimeout { get; }
		public bool EnableOzekiLog { get; }

		private static void CheckPort(int? port, string name)
		{
			if (port == null || port < 1 || port > 65535)
				throw new ArgumentOutOfRangeException(name, port, "Must be a port number from 1 to 65535.");
		}
	}
}
