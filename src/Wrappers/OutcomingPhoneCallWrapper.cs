/*
 * Outgoing call wrapper with no behaviour beyond the base class, so PhoneWrapper.Call can return
 * the call as IOutcomingPhoneCall.
 */
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using log4net;
using Brarovo.Softphone.Shared;

namespace Brarovo.Softphone.Wrappers
{
	internal sealed class OutcomingPhoneCallWrapper : PhoneCallWrapper, IOutcomingPhoneCall
	{
		public OutcomingPhoneCallWrapper(
			IPhoneCall underlyingCall,
			IScheduler callbackScheduler,
			Subject<CallState> emergencyTermination,
			ILog log)
			: base(underlyingCall, callbackScheduler, emergencyTermination, log)
		{
		}
	}
}
