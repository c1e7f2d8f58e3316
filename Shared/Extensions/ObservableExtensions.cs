using System;
using System.Reactive.Linq;
using JetBrains.Annotations;
using log4net;

namespace Brarovo.Softphone.Shared.Extensions
{
	/// <summary>
	/// Rx helpers for observables that may come from the host process.
	/// </summary>
	public static class ObservableExtensions
	{
		/// <summary>
		/// An error of the sequence is logged and ends it quietly.
		/// </summary>
		public static IObservable<T> CatchToLog<T>([NotNull] this IObservable<T> source, [NotNull] ILog log)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (log == null)
				throw new ArgumentNullException(nameof(log));
			return source.Catch((Exception ex) =>
			{
				log.Error($"Couldn't observe the sequence to its end: {ex.Message}");
				return Observable.Empty<T>();
			});
		}
	}
}
