using System;

namespace Brarovo.Softphone.Shared
{
	/// <summary>
	/// A softphone registered with a phone server.
	/// </summary>
	public interface IPhone : IDisposable
	{
		PhoneState State { get; }

		IObservable<IIncomingPhoneCall> IncomingCalls { get; }

		IObservable<bool> MicrophoneMutedChanged { get; }

		void Connect();

		void Disconnect(TimeSpan timeout);

		IOutcomingPhoneCall Call(string number);

		void EnsureMicrophoneMuted(bool muted);
	}

	/// <summary>
	/// A call of a phone; Dispose hangs up.
	/// </summary>
	public interface IPhoneCall : IDisposable
	{
		IObservable<CallState> StateChanges { get; }

		string Party { get; }

		string UserName { get; }

		string CallId { get; }
	}

	/// <summary>
	/// A call placed to this phone.
	/// </summary>
	public interface IIncomingPhoneCall : IPhoneCall
	{
		void Accept();
	}

	/// <summary>
	/// A call placed by this phone.
	/// </summary>
	public interface IOutcomingPhoneCall : IPhoneCall
	{
	}
}
