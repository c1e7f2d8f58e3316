using System;
using System.Reactive.Subjects;
using Brarovo.Framework.Src;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Extensions;
using Brarovo.Softphone.Stubs;

namespace Brarovo.Softphone.Host
{
	/// <summary>
	/// A call of the host's phone, placed or taken; its states are replayed, so a late subscriber
	/// still sees each of them.
	/// </summary>
	internal sealed class HostPhoneCall : DisconnectableMarshalByRefObject, IIncomingPhoneCall, IOutcomingPhoneCall
	{
		public HostPhoneCall(SipConnection connection, string callId, string party, string userName, Action ended)
		{
			this.connection = connection;
			this.CallId = callId;
			this.Party = party;
			this.UserName = userName;
			this.ended = ended;
		}

		public IObservable<CallState> StateChanges => new MarshalledObservable<CallState>(this.states);

		public string Party { get; }

		public string UserName { get; }

		public string CallId { get; }

		public void Accept()
		{
			this.connection.Send("ACCEPT", this.CallId, this.Party);
			this.OnMessage("ACCEPT");
		}

		/// <summary>
		/// Hangs up. The call stays reachable, so the caller can still read it.
		/// </summary>
		public override void Dispose()
		{
			if (!this.isEnded)
				this.connection.Send("BYE", this.CallId, this.Party);
			this.SetState(CallState.Ended);
		}

		public void OnMessage(string verb)
		{
			if (verb == "RINGING")
				this.SetState(CallState.Ringing);
			else if (verb == "ACCEPT")
				this.SetState(CallState.InCall);
			else if (verb == "BYE")
				this.SetState(CallState.Ended);
		}

		private void SetState(CallState state)
		{
			lock (this.states)
			{
				if (this.isEnded)
					return;
				this.isEnded = state == CallState.Ended;
				this.states.OnNext(state);
				if (this.isEnded)
				{
					this.states.OnCompleted();
					this.ended();
				}
			}
		}

		private readonly SipConnection connection;
		private readonly Action ended;
		private readonly ReplaySubject<CallState> states = new ReplaySubject<CallState>();
		private bool isEnded;
	}
}
