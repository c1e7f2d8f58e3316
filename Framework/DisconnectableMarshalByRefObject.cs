using System;
using System.Runtime.Remoting;

namespace Brarovo.Framework.Src
{
	/// <summary>
	/// A remoting object whose lease never ends; Dispose disconnects it, so its URI can be
	/// marshalled again.
	/// </summary>
	public abstract class DisconnectableMarshalByRefObject : MarshalByRefObject, IDisposable
	{
		public bool Disposed { get; private set; }

		public virtual void Dispose()
		{
			this.Disposed = true;
			RemotingServices.Disconnect(this);
		}

		public sealed override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
