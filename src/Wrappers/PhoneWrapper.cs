/*
 * Gives callers one phone object that stays valid while the remote phone behind it is replaced on
 * each host restart. SetUnderlyingPhone points the wrapper at a new remote phone and feeds its
 * events into subjects owned by the wrapper, so subscriptions made by callers outlive the swap;
 * ResetUnderlyingPhone clears it and ends open calls. While no phone is set, or when remoting
 * fails, most members log and fall back to a default instead of throwing; Call instead throws
 * ConnectionException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Remoting;
using log4net;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Exceptions;
using Brarovo.Softphone.Shared.Extensions;

namespace Brarovo.Softphone.Wrappers
{
	internal sealed class PhoneWrapper : IPhone
	{
		public PhoneWrapper(IScheduler callbackScheduler, IDisposable parent, ILog log)
		{
			if (callbackScheduler == null)
				throw new ArgumentNullException(nameof(callbackScheduler));
			if (parent == null)
				throw new ArgumentNullException(nameof(parent));
			if (log == null)
				throw new ArgumentNullException(nameof(log));
			this.callbackScheduler = callbackScheduler;
			this.parent = parent;
			this.log = log;
		}

		public void Dispose()
		{
			this.incomingCalls.Dispose();
			this.microphoneMutedChanged.Dispose();
			// The parent is the hosting service, so disposing the phone also stops the host
			// process and unregisters its channel.
			this.parent.Dispose();
		}

		public void SetUnderlyingPhone(IPhone phone)
		{
			if (phone == null)
				throw new ArgumentNullException(nameof(phone));
			this.underlyingPhone = phone;
			phone.IncomingCalls.Subscribe(incomingCalls);
			phone.MicrophoneMutedChanged.Subscribe(microphoneMutedChanged);
		}

		public void ResetUnderlyingPhone()
		{
			// EndedByHost is sent only if a phone was set, so a second reset with no phone in
			// between adds no event.
			if (underlyingPhone != null)
				emergencyCallTermination.OnNext(CallState.EndedByHost);
			this.underlyingPhone = null;
		}

		PhoneState IPhone.State
		{
			get
			{
				try
				{
					return this.underlyingPhone?.State ?? PhoneState.UnregisteredIdle;
				}
				catch (RemotingException)
				{
					return PhoneState.UnregisteredIdle;
				}
			}
		}

		IObservable<IIncomingPhoneCall> IPhone.IncomingCalls
		{
			get
			{
				// Each incoming call is wrapped with the shared termination subject, so it can be
				// ended when its host exits.
				return incomingCalls
					.Select(x => new IncomingPhoneCallWrapper(x, this.callbackScheduler, this.emergencyCallTermination, log))
					.CatchToLog(log);
			}
		}

		void IPhone.Connect()
		{
			this.CatchToLog(phone => phone.Connect());
		}

		void IPhone.Disconnect(TimeSpan timeout)
		{
			this.CatchToLog(phone => phone.Disconnect(timeout));
		}

		IOutcomingPhoneCall IPhone.Call(string number)
		{
			// The field is read once into a local because ResetUnderlyingPhone may clear it from
			// the process-exit handler between the check and the call.
			var phone = this.underlyingPhone;
			if (phone == null)
				throw new ConnectionException("Cannot make an outcoming call. Underlying phone is not ready.", true);
			try
			{
				return new OutcomingPhoneCallWrapper(phone.Call(number), this.callbackScheduler, emergencyCallTermination, log);
			}
			catch (RemotingException ex)
			{
				log.Warn($"Error on calling Call from the underlying phone: {ex.Message}");
				throw new ConnectionException(ex.Message, true);
			}
		}

		IObservable<bool> IPhone.MicrophoneMutedChanged
		{
			get
			{
				return this.microphoneMutedChanged
					.ObserveOn(this.callbackScheduler)
					.CatchToLog(log);
			}
		}

		void IPhone.EnsureMicrophoneMuted(bool muted)
		{
			this.CatchToLog(phone => phone.EnsureMicrophoneMuted(muted));
		}

		private void CatchToLog(Action<IPhone> action, [CallerMemberName] string methodName = null)
		{
			// Same single read of the field as in Call.
			var phone = this.underlyingPhone;
			if (phone == null)
			{
				log.Warn($"Cannot call {methodName}. Underlying phone is not ready");
				return;
			}
			try
			{
				action(phone);
			}
			catch (RemotingException e)
			{
				log.Warn($"Error on calling {methodName} from the underlying phone: {e.Message}");
				return;
			}
		}

		private readonly Subject<IIncomingPhoneCall> incomingCalls = new Subject<IIncomingPhoneCall>();
		private readonly Subject<bool> microphoneMutedChanged = new Subject<bool>();
		private readonly Subject<CallState> emergencyCallTermination = new Subject<CallState>();
		private IPhone underlyingPhone;
		private readonly IScheduler callbackScheduler;
		private readonly IDisposable parent;
		private readonly ILog log;
	}
}
