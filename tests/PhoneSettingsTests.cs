using System;
using System.Reactive.Concurrency;
using Brarovo.Softphone.Shared;
using Xunit;

namespace Brarovo.Softphone.Tests
{
	/// <summary>
	/// PhoneFactory.Create refuses bad settings before any host starts.
	/// </summary>
	public sealed class PhoneSettingsTests
	{
		[Fact]
		public void CreateThrowsDocumentedArgumentExceptions()
		{
			Assert.Throws<ArgumentNullException>("serverAddress", () => Create(serverAddress: null));
			Assert.Throws<ArgumentNullException>("natTraversalServerAddress", () => Create(natAddress: null));
			Assert.Throws<ArgumentOutOfRangeException>("port", () => Create(port: 0));
			Assert.Throws<ArgumentOutOfRangeException>("port", () => Create(port: 65536));
			Assert.Throws<ArgumentOutOfRangeException>("minPort", () => Create(minPort: null));
			Assert.Throws<ArgumentOutOfRangeException>("maxPort", () => Create(maxPort: 70000));
			Assert.Throws<ArgumentOutOfRangeException>("maxPort", () => Create(minPort: 20000, maxPort: 10000));
			Assert.Throws<ArgumentOutOfRangeException>("expirationTime", () => Create(expirationTime: 0));
			Assert.Throws<ArgumentOutOfRangeException>("keepAliveInterval", () => Create(keepAliveInterval: -1));
			Assert.Throws<ArgumentOutOfRangeException>("connectionTimeout", () => Create(connectionTimeout: TimeSpan.FromSeconds(-1)));
		}

		private static IPhone Create(
			string serverAddress = "127.0.0.1",
			int port = 5060,
			int? minPort = 10000,
			int? maxPort = 20000,
			string natAddress = "",
			int expirationTime = 60,
			int keepAliveInterval = 30,
			TimeSpan? connectionTimeout = null)
		{
			return PhoneFactory.Create(
				serverAddress, port, "alice", "secret", true, minPort, maxPort, NatTraversalMethod.None, natAddress, false,
				expirationTime, KeepAliveMode.None, keepAliveInterval, TimeSpan.Zero, connectionTimeout ?? TimeSpan.FromSeconds(5),
				false, "logs", ImmediateScheduler.Instance);
		}
	}
}
