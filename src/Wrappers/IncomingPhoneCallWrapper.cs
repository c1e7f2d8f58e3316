/*
 * Incoming call wrapper that adds Accept to the shared call wrapping; a RemotingException during
 * Accept is logged and swallowed, so the caller sees no error.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Runtime.Remoting;
using log4net;
using Brarovo.Softphone.Shared;

namespace Brarovo.Softphone.Wrappers
{
	internal sealed class IncomingPhoneCallWrapper : PhoneCallWrapper, IIncomingPhoneCall
	{
		/// <summary>
		/// Kept with its incoming type, because the base class stores the call only as IPhoneCall.
		/// </summary>
		private readonly IIncomingPhoneCall underlyingCall;

		public IncomingPhoneCallWrapper(
			IIncomingPhoneCall underlyingCall, 
			IScheduler callbackScheduler,
			Subject<CallState> emergencyTermination, 
			ILog log): base(underlyingCall, callbackScheduler, emergencyTermination, log)
		{
			this.underlyingCall = underlyingCall;
		}

		public void Accept()
		{
			try
			{
				underlyingCall.Accept();
			}
			catch (RemotingException ex)
			{
				Log.Warn("Exception on accepting underlying call: " + ex.Message);
				return;
			}
		}
	}
}
