/*
 * Each method reads one property of a Process through Try. Try runs the read and, if it throws
 * InvalidOperationException or Win32Exception, logs a warning that names the action and returns
 * the fallback value. Any other exception still propagates to the caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using JetBrains.Annotations;
using log4net;

namespace Brarovo.Framework.Windows
{
	/// <summary>
	/// Reads a process's state without throwing when the process is gone: the failure is logged.
	/// </summary>
	public static class ProcessExtensions
	{
		public static bool CheckHasExited([NotNull] this Process process, int processId, bool valueOnError, [NotNull] ILog log)
		{
			// The caller chooses the answer for a process that can't be queried: passing true
			// makes such a process count as exited.
			return Try(() => process.HasExited, valueOnError, $"check whether process {processId} has exited", log);
		}

		public static int? TryGetExitCode([NotNull] this Process process, [NotNull] string description, [NotNull] ILog log)
		{
			return Try<int?>(() => process.ExitCode, null, $"get exit code of process {description}", log);
		}

		public static int? TryGetProcessId([NotNull] this Process process, [NotNull] string description, [NotNull] ILog log)
		{
			return Try<int?>(() => process.Id, null, $"get id of process {description}", log);
		}

		private static T Try<T>(Func<T> func, T valueOnError, string action, ILog log)
		{
			try
			{
				return func();
			}
			catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
			{
				log.Warn($"Couldn't {action}: {ex.Message}");
				return valueOnError;
			}
		}
	}
}
