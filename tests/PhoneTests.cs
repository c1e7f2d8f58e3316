/*
 * xUnit builds a new instance of the class for each test and disposes it afterwards, so each test
 * gets a fresh server and a newly registered bob. Alice's phone comes from PhoneFactory. Messages
 * the server relays to bob land in bobReceived, which the tests read in order with Next. The
 * server replaces the peer with the sender's login, so whatever alice sends to bob arrives ending
 * in alice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Exceptions;
using Brarovo.Softphone.Stubs;
using Xunit;

namespace Brarovo.Softphone.Tests
{
	/// <summary>
	/// The phone's jobs as alice on the stand-in server, bob played by a stand-in connection. One
	/// class, so one phone lives at a time.
	/// </summary>
	public sealed class PhoneTests : IDisposable
	{
		public PhoneTests()
		{
			this.bob = new SipConnection("127.0.0.1", this.server.Port, Timeout);
			this.bob.MessageReceived += (verb, callId, peer) => this.bobReceived.Add($"{verb} {callId} {peer}");
			Assert.True(this.bob.Register("bob", "b"));
		}

		public void Dispose()
		{
			this.bob.Dispose();
			this.server.Dispose();
		}

		[Fact]
		public void CreateThrowsDocumentedArgumentExceptions()
		{
			// Create's defaults are valid, so each case changes one argument and expects exactly
			// that parameter name. A null minPort fails because useSpecifiedPorts is true, and a
			// timeout of -1 becomes a negative TimeSpan.
			Assert.Throws<ArgumentNullException>("serverAddress", () => this.Create(address: null));
			Assert.Throws<ArgumentNullException>("natTraversalServerAddress", () => this.Create(natAddress: null));
			Assert.Throws<ArgumentOutOfRangeException>("port", () => this.Create(port: 65536));
			Assert.Throws<ArgumentOutOfRangeException>("minPort", () => this.Create(minPort: null));
			Assert.Throws<ArgumentOutOfRangeException>("maxPort", () => this.Create(minPort: 20000, maxPort: 10000));
			Assert.Throws<ArgumentOutOfRangeException>("expirationTime", () => this.Create(expiration: 0));
			Assert.Throws<ArgumentOutOfRangeException>("keepAliveInterval", () => this.Create(keepAlive: -1));
			Assert.Throws<ArgumentOutOfRangeException>("connectionTimeout", () => this.Create(timeout: -1));
		}

		[Fact]
		public void ConnectRegistersOrThrows()
		{
			using (var phone = this.Create())
			{
				Assert.Equal(PhoneState.UnregisteredIdle, phone.State);
				phone.Connect();
				Assert.Equal(PhoneState.RegisteredIdle, phone.State);
			}
			// With a wrong password the server answers DENIED, so Register returns false. Port 1
			// is expected to have no listener, so the connect fails.
			using (var phone = this.Create(password: "wrong"))
				Assert.Throws<RegisterException>(() => phone.Connect());
			using (var phone = this.Create(port: 1))
				Assert.Throws<ConnectionException>(() => phone.Connect());
		}

		[Fact]
		public void OutgoingCallRingsIsAcceptedAndHangsUp()
		{
			using (var phone = this.Connect())
			{
				var call = phone.Call("bob");
				// The test subscribes after Call and still expects no state to be missed.
				var states = Observe(call.StateChanges);
				Assert.Equal($"INVITE {call.CallId} alice", Next(this.bobReceived));
				this.bob.Send("RINGING", call.CallId, "alice");
				Assert.Equal(CallState.Ringing, Next(states));
				this.bob.Send("ACCEPT", call.CallId, "alice");
				Assert.Equal(CallState.InCall, Next(states));
				call.Dispose();
				Assert.Equal(CallState.Ended, Next(states));
				Assert.Equal($"BYE {call.CallId} alice", Next(this.bobReceived));
			}
		}

		[Fact]
		public void IncomingCallRingsAndIsAccepted()
		{
			using (var phone = this.Connect())
			{
				var calls = Observe(phone.IncomingCalls);
				this.bob.Send("INVITE", "c1", "alice");
				var call = Next(calls);
				Assert.Equal("RINGING c1 alice", Next(this.bobReceived));
				call.Accept();
				Assert.Equal("ACCEPT c1 alice", Next(this.bobReceived));
				this.bob.Send("BYE", "c1", "alice");
				// The test subscribes only after BYE, yet expects all three states in order.
				Assert.Equal(new[] { CallState.Ringing, CallState.InCall, CallState.Ended }, Next(Observe(call.StateChanges), 3));
				Assert.Equal("bob", call.Party);
			}
		}

		[Fact]
		public void MuteEmitsOnlyChanges()
		{
			// Muting needs no connection, so this test uses an unconnected phone.
			using (var phone = this.Create())
			{
				var changes = Observe(phone.MicrophoneMutedChanged);
				phone.EnsureMicrophoneMuted(true);
				phone.EnsureMicrophoneMuted(true);
				phone.EnsureMicrophoneMuted(false);
				// The repeated true is not published: three calls give two values.
				Assert.Equal(new[] { true, false }, Next(changes, 2));
			}
		}

		[Fact]
		public void DisconnectUnregisters()
		{
			using (var phone = this.Connect())
			{
				phone.Disconnect(Timeout);
				Assert.Equal(PhoneState.UnregisteredIdle, phone.State);
				this.AssertUnreachable();
			}
		}

		[Fact]
		public void HostRestartEndsCallsAndRegistersAgain()
		{
			using (var phone = this.Connect())
			{
				var states = Observe(phone.Call("bob").StateChanges);
				Next(this.bobReceived);
				// Killing alice's host process must end the open call with EndedByHost. The phone
				// is then expected to register again on its own within Timeout.
				HostProcess().Kill();
				Assert.Equal(CallState.EndedByHost, Next(states));
				Assert.True(SpinWait.SpinUntil(() => phone.State == PhoneState.RegisteredIdle, Timeout));
			}
		}

		[Fact]
		public void DisposeEndsHostAndRegistration()
		{
			var phone = this.Connect();
			var host = HostProcess();
			phone.Dispose();
			// Dispose is expected to end the host process within ten seconds and unregister alice.
			Assert.True(host.WaitForExit(10000));
			this.AssertUnreachable();
		}

		private IPhone Create(
			string address = "127.0.0.1", int? port = null, string password = "a", int? minPort = 10000, int? maxPort = 20000,
			string natAddress = "", int expiration = 60, int keepAlive = 30, int timeout = 10)
		{
			return PhoneFactory.Create(
				address, port ?? this.server.Port, "alice", password, true, minPort, maxPort, NatTraversalMethod.None, natAddress,
				false, expiration, KeepAliveMode.None, keepAlive, TimeSpan.Zero, TimeSpan.FromSeconds(timeout), true, "logs",
				Scheduler.Default);
		}

		private IPhone Connect()
		{
			var phone = this.Create();
			phone.Connect();
			return phone;
		}

		private void AssertUnreachable()
		{
			// The server answers BYE for a login that is not registered, so this reply proves
			// alice is gone.
			this.bob.Send("INVITE", "c2", "alice");
			Assert.Equal("BYE c2 alice", Next(this.bobReceived));
		}

		private static BlockingCollection<T> Observe<T>(IObservable<T> observable)
		{
			var items = new BlockingCollection<T>();
			observable.Subscribe(items.Add);
			return items;
		}

		private static T Next<T>(BlockingCollection<T> items)
		{
			return Next(items, 1)[0];
		}

		private static T[] Next<T>(BlockingCollection<T> items, int count)
		{
			// Each item waits up to Timeout on its own, so n items may take up to n times ten
			// seconds. A missing item throws TimeoutException.
			return Enumerable.Range(0, count).Select(_ => items.TryTake(out var item, Timeout) ? item : throw new TimeoutException()).ToArray();
		}

		private static Process HostProcess()
		{
			// Under Mono every program is named mono-sgen.
			var argument = $"/p={Process.GetCurrentProcess().Id}";
			// Finds the host by its /p= argument, which carries this test process's id, read from
			// /proc. Single throws unless exactly one process matches.
			return Process.GetProcessesByName("mono-sgen").Single(x => File.ReadAllText($"/proc/{x.Id}/cmdline").Split('\0').Contains(argument));
		}

		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
		/// <summary>
		/// Port 0 lets the system pick a free port, which Port reads back once the listener has
		/// started.
		/// </summary>
		private readonly PhoneServer server = new PhoneServer(0, new Dictionary<string, string> { ["alice"] = "a", ["bob"] = "b" });
		private readonly SipConnection bob;
		private readonly BlockingCollection<string> bobReceived = new BlockingCollection<string>();
	}
}
