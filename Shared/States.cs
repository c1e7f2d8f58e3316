using System;

namespace Brarovo.Softphone.Shared
{
	/// <summary>
	/// Registration state of a phone.
	/// </summary>
	[Serializable]
	public enum PhoneState
	{
		UnregisteredIdle,
		RegisteredIdle
	}

	/// <summary>
	/// State of a call; EndedByHost means the host process that held it died.
	/// </summary>
	[Serializable]
	public enum CallState
	{
		Ringing,
		InCall,
		Ended,
		EndedByHost
	}

	/// <summary>
	/// How the SIP stack gets through NAT.
	/// </summary>
	[Serializable]
	public enum NatTraversalMethod
	{
		None,
		Stun,
		Turn
	}

	/// <summary>
	/// How the SIP stack keeps its connection to the server alive.
	/// </summary>
	[Serializable]
	public enum KeepAliveMode
	{
		None,
		Options
	}
}
