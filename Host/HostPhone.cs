/*
 * Wraps one connection to the phone server. Connect opens it, hooks its events and registers.
 * After that, each message from the reader thread either creates and publishes an incoming call
 * (INVITE) or goes to an existing call found by its id. The connection field and the call
 * dictionary are the shared state. OnClosed is the only place that clears the field and disposes
 * the connection, and it is reached from a failed Connect, from Disconnect and from the
 * connection's own Closed event. Observables are handed out wrapped, so subscribers in another
 * process receive values by reference.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reactive.Subjects;
using Brarovo.Framework.Common;
using Brarovo.Framework.Src;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Exceptions;
using Brarovo.Softphone.Shared.Extensions;
using Brarovo.Softphone.Stubs;
using log4net;

namespace Brarovo.Softphone.Host
{
	/// <summary>
	/// The phone in the host process, registered with the phone server through the SIP stack.
	/// </summary>
	internal sealed class HostPhone : DisconnectableMarshalByRefObject, IPhone
	{
		public HostPhone(PhoneSettings settings)
		{
			this.settings = settings;
		}

		public PhoneState State { get; private set; }

		public IObservable<IIncomingPhoneCall> IncomingCalls => new MarshalledObservable<IIncomingPhoneCall>(this.incomingCalls);

		public IObservable<bool> MicrophoneMutedChanged => new MarshalledObservable<bool>(this.microphoneMutedChanged);

		public void Connect()
		{
			var s = this.settings;
			SipConnection connection;
			try
			{
				connection = new SipConnection(s.ServerAddress, s.Port, s.ConnectionTimeout, s.EnableOzekiLog ? (Action<string>) Log.Debug : null);
			}
			catch (SocketException ex)
			{
				throw new ConnectionException($"Couldn't connect to {s.ServerAddress}:{s.Port}: {ex.Message}", false);
			}
			connection.MessageReceived += (verb, callId, peer) => this.OnMessageReceived(connection, verb, callId, peer);
			connection.Closed += () => this.OnClosed(connection);
			// Stored before Register so that OnClosed in the finally block, which acts only on the
			// current connection, can clear and dispose it when registration is refused or times
			// out.
			this.connection = connection;
			var registered = false;
			try
			{
				registered = connection.Register(s.Login, s.Password);
			}
			finally
			{
				if (!registered)
					this.OnClosed(connection);
			}
			if (!registered)
				throw new RegisterException($"The server refused the registration of {s.Login}");
			this.State = PhoneState.RegisteredIdle;
		}

		public void Disconnect(TimeSpan timeout)
		{
			// Read once, because OnClosed on the reader thread may null the field in the meantime.
			var connection = this.connection;
			if (connection == null)
				return;
			try
			{
				connection.Unregister(timeout);
			}
			finally
			{
				this.OnClosed(connection);
			}
		}

		public IOutcomingPhoneCall Call(string number)
		{
			var connection = this.connection ?? throw new ConnectionException("Cannot call: the phone is not connected.", false);
			// The id has 32 hex digits and no spaces, so it stays one token in the space-separated
			// line protocol. The call is added before INVITE is sent, so an early reply finds it.
			var call = this.AddCall(connection, Guid.NewGuid().ToString("N"), number);
			connection.Send("INVITE", call.CallId, number);
			return call;
		}

		public void EnsureMicrophoneMuted(bool muted)
		{
			if (this.microphoneMuted == muted)
				return;
			this.microphoneMuted = muted;
			this.microphoneMutedChanged.OnNext(muted);
		}

		public override void Dispose()
		{
			// Each call sends BYE if it is still open and then removes itself, so this loop runs
			// before Disconnect closes the connection.
			foreach (var call in this.calls.Values)
				call.Dispose();
			this.Disconnect(this.settings.ConnectionTimeout);
			base.Dispose();
		}

		private HostPhoneCall AddCall(SipConnection connection, string callId, string party)
		{
			var call = new HostPhoneCall(connection, callId, party, this.settings.Login, () => this.calls.TryRemove(callId, out _));
			this.calls[callId] = call;
			return call;
		}

		private void OnMessageReceived(SipConnection connection, string verb, string callId, string peer)
		{
			// Observers in the caller's process may fail; the connection must go on reading.
			try
			{
				if (verb == "INVITE")
				{
					var call = this.AddCall(connection, callId, peer);
					call.OnMessage("RINGING");
					connection.Send("RINGING", callId, peer);
					this.incomingCalls.OnNext(call);
				}
				else if (this.calls.TryGetValue(callId, out var call))
					call.OnMessage(verb);
			}
			catch (Exception ex)
			{
				Log.Warn($"Couldn't handle {verb} of call {callId} from {peer}: {ex.Message}");
			}
		}

		private void OnClosed(SipConnection connection)
		{
			// The compare-and-clear under the lock lets only the first caller dispose. Disposing
			// ends the reader, whose Closed event comes back here, finds the field already null
			// and returns.
			lock (this.calls)
			{
				if (this.connection != connection)
					return;
				this.connection = null;
				this.State = PhoneState.UnregisteredIdle;
			}
			connection.Dispose();
		}

		private readonly PhoneSettings settings;
		private readonly ConcurrentDictionary<string, HostPhoneCall> calls = new ConcurrentDictionary<string, HostPhoneCall>();
		private readonly Subject<IIncomingPhoneCall> incomingCalls = new Subject<IIncomingPhoneCall>();
		private readonly Subject<bool> microphoneMutedChanged = new Subject<bool>();
		private SipConnection connection;
		private bool microphoneMuted;
		private static readonly ILog Log = LogFactory.Instance.GetLogger<HostPhone>();
	}
}
