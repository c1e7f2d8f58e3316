/*
 * Wraps a call object that lives in the host process so that remoting failures do not reach the
 * caller. Remoting exceptions from Dispose and the string properties are logged and turned into
 * no-ops or empty strings. State changes are delivered on the callback scheduler together with
 * CallState values pushed through a subject that PhoneWrapper shares with every call it wraps.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using JetBrains.Annotations;
using log4net;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Extensions;

namespace Brarovo.Softphone.Wrappers
{

	internal abstract class PhoneCallWrapper : IPhoneCall
	{
		private readonly IPhoneCall underlyingCall;
		private readonly IScheduler callbackScheduler;
		private readonly Subject<CallState> emergencyTermination;
		protected readonly ILog Log;

		protected PhoneCallWrapper(
			[NotNull] IPhoneCall underlyingCall, 
			[NotNull] IScheduler callbackScheduler,
			[NotNull] Subject<CallState> emergencyTermination,
			[NotNull] ILog log)
		{
			if (underlyingCall == null)
				throw new ArgumentNullException(nameof(underlyingCall));
			if (callbackScheduler == null)
				throw new ArgumentNullException(nameof(callbackScheduler));
			if (emergencyTermination == null)
				throw new ArgumentNullException(nameof(emergencyTermination));
			if (log == null)
				throw new ArgumentNullException(nameof(log));
			this.underlyingCall = underlyingCall;
			this.callbackScheduler = callbackScheduler;
			this.emergencyTermination = emergencyTermination;
			this.Log = log;
		}

		public void Dispose()
		{
			try
			{
				underlyingCall.Dispose();
			}
			catch (RemotingException ex)
			{
				Log.Warn("Exception on disposing underlying call: " + ex.Message);
			}
		}

		
		/// <summary>
		/// Each read builds a new pipeline; the merged subject is how EndedByHost from
		/// ResetUnderlyingPhone reaches the subscribers of every open call after the host exits.
		/// </summary>
		IObservable<CallState> IPhoneCall.StateChanges => underlyingCall.StateChanges
			.CatchToLog(Log)
			.Merge(emergencyTermination)
			.ObserveOn(callbackScheduler);

		string IPhoneCall.Party => CatchToLog(
			() => underlyingCall.Party);

		string IPhoneCall.UserName => CatchToLog(
			() => underlyingCall.UserName);

		string IPhoneCall.CallId => CatchToLog(
			() => underlyingCall.CallId);

		private string CatchToLog(
			Func<string> func,
			[CallerMemberName] string methodName = null)
		{
			try
			{
				return func();
			}
			catch (RemotingException ex)
			{
				Log.Warn($"Exception on calling {methodName} from the underlying call: " + ex.Message);
				// An empty string stands for an unreachable host, so callers cannot tell it from a
				// genuinely empty value.
				return string.Empty;
			}
		}
	}
}
