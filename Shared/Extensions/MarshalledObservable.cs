/*
 * Only this small object is serialized. Subscribe wraps the local observer in a by-reference
 * Observer and calls the by-reference Source in the process that built it. Source subscribes the
 * real observable and returns a by-reference Subscription, so values flow back through remote
 * OnNext calls.
 */
using System;
using Brarovo.Framework.Src;
using JetBrains.Annotations;

namespace Brarovo.Softphone.Shared.Extensions
{
	/// <summary>
	/// Hands an observable to another process, since Rx types cross no process boundary: this
	/// object is copied there, and its Subscribe passes the observer and the subscription across
	/// by reference.
	/// </summary>
	[Serializable]
	public sealed class MarshalledObservable<T> : IObservable<T>
	{
		public MarshalledObservable([NotNull] IObservable<T> source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			this.source = new Source(source);
		}

		public IDisposable Subscribe(IObserver<T> observer)
		{
			return this.source.Subscribe(new Observer(observer));
		}

		private readonly Source source;

		private sealed class Source : DisconnectableMarshalByRefObject
		{
			public Source(IObservable<T> observable) => this.observable = observable;

			/// <summary>
			/// Each subscription gets its own Subscription object, so disposing one leaves the
			/// others running.
			/// </summary>
			public IDisposable Subscribe(IObserver<T> observer) => new Subscription(this.observable.Subscribe(observer));

			private readonly IObservable<T> observable;
		}

		private sealed class Observer : DisconnectableMarshalByRefObject, IObserver<T>
		{
			public Observer(IObserver<T> observer) => this.observer = observer;

			public void OnNext(T value) => this.observer.OnNext(value);

			public void OnError(Exception error) => this.observer.OnError(error);

			public void OnCompleted() => this.observer.OnCompleted();

			private readonly IObserver<T> observer;
		}

		private sealed class Subscription : DisconnectableMarshalByRefObject
		{
			public Subscription(IDisposable subscription) => this.subscription = subscription;

			/// <summary>
			/// Ends the inner subscription first, then disconnects this wrapper from remoting.
			/// </summary>
			public override void Dispose()
			{
				this.subscription.Dispose();
				base.Dispose();
			}

			private readonly IDisposable subscription;
		}
	}
}
