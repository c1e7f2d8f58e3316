using System;
using System.Diagnostics;
using System.Reflection;
using JetBrains.Annotations;
using log4net;

namespace Brarovo.Framework.Common
{
	/// <summary>
	/// Reads assembly attributes.
	/// </summary>
	public static class AssemblyHelper
	{
		public static Version GetAssemblyVersion([NotNull] Assembly assembly)
		{
			if (assembly == null)
				throw new ArgumentNullException(nameof(assembly));
			return assembly.GetName().Version;
		}
	}

	/// <summary>
	/// Hands out log4net loggers named after their types.
	/// </summary>
	public sealed class LogFactory
	{
		public static LogFactory Instance { get; } = new LogFactory();

		public ILog GetLogger<T>()
		{
			return LogManager.GetLogger(typeof(T));
		}
	}

	/// <summary>
	/// A monotonic clock: two readings subtract to the time between them.
	/// </summary>
	public static class TimeStamp
	{
		public static TimeSpan Now()
		{
			return Clock.Elapsed;
		}

		private static readonly Stopwatch Clock = Stopwatch.StartNew();
	}
}
