using System;
using System.Runtime.Serialization;

namespace Brarovo.Softphone.Shared.Exceptions
{
	/// <summary>
	/// The phone server or the host process couldn't be reached.
	/// </summary>
	[Serializable]
	public class ConnectionException : Exception
	{
		public ConnectionException(string message, bool isHostFailure)
			: base(message)
		{
			this.IsHostFailure = isHostFailure;
		}

		protected ConnectionException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this.IsHostFailure = info.GetBoolean(nameof(this.IsHostFailure));
		}

		/// <summary>
		/// True when the host process failed, false when the phone server did.
		/// </summary>
		public bool IsHostFailure { get; }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(this.IsHostFailure), this.IsHostFailure);
		}
	}

	/// <summary>
	/// The phone server rejected the registration.
	/// </summary>
	[Serializable]
	public class RegisterException : Exception
	{
		public RegisterException(string message)
			: base(message)
		{
		}

		protected RegisterException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
