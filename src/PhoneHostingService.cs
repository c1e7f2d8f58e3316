/*
 * Runs the phone in a separate host process and keeps it running. The constructor publishes this
 * object over an IPC remoting channel. Start launches the host executable and blocks on
 * underlyingPhoneWaitHandle until the host calls back through IPhoneHostingService.Connect, then
 * asks that host to create the remote phone and hands it to the PhoneWrapper that callers use.
 * When the host process exits, OnChildProcessExited clears the wrapper's phone, launches a new
 * host, waits for its Connect and installs a fresh phone. The child pair, the Disposed flag and
 * the wait handle are shared by these paths and changed under syncObj.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reflection;
using log4net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Src;
using Brarovo.Framework.Windows;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Extensions;
using Brarovo.Softphone.Shared.Hosting;
using Brarovo.Softphone.Wrappers;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Services;
using System.Threading;
using JetBrains.Annotations;

namespace Brarovo.Softphone
{
	internal sealed class PhoneHostingService : DisconnectableMarshalByRefObject, IPhoneHostingService 
	{
		public PhoneHostingService(
			[NotNull] PhoneSettings settings,
			[NotNull] string logsPath,
			[NotNull] IScheduler callbackScheduler)
		{
			if (settings == null)
				throw new ArgumentNullException("settings");
			if (logsPath == null)
				throw new ArgumentNullException("logsPath");
			if (callbackScheduler == null)
				throw new ArgumentNullException("callbackScheduler");
			this.settings = settings;
			this.logsPath = logsPath;
			// The channel name is built from the interface name and this process's id, the same id
			// later passed to the host as /p.
			var channelName = RemotingHelper.GetChannelName(nameof (IPhoneHostingService), this.pid);
			this.ipcChannel = RemotingHelper.CreateAndRegisterIpcChannel(channelName, true);

			var assemblyVersion = AssemblyHelper.GetAssemblyVersion(Assembly.GetEntryAssembly());
			string phoneHostingServiceUri = $"v{assemblyVersion}/HostingService";
			// Published at a URI prefixed with the entry assembly version, so the host can reach
			// Connect through it.
			RemotingServices.Marshal(this, phoneHostingServiceUri, typeof (IPhoneHostingService));
			// The wrapper gets this service as its parent, so disposing the returned phone
			// disposes the service.
			this.phoneWrapper = new PhoneWrapper(callbackScheduler, this, Log);
		}

		public override void Dispose()
		{
			lock (this.syncObj)
			{
				if (base.Disposed)
					return;
				if (this.child.Process != null)
				{
					// Exited is unhooked and its events disabled first, so stopping the host here
					// does not run OnChildProcessExited and start a new host.
					this.child.Process.Exited -= this.OnChildProcessExited;
					this.child.Process.EnableRaisingEvents = false;
					this.StopHost();
				}
				ChannelServices.UnregisterChannel(this.ipcChannel);
				base.Dispose();
				// Releases a restart waiting for a host, which then sees Disposed.
				this.underlyingPhoneWaitHandle.Set();
			}
		}

		public IPhone Start()
		{
			this.StartHost();
			// Returns once Connect stores a live host or Dispose sets the handle; Connect leaves
			// it unset when the host's process cannot be found or has already exited.
			this.underlyingPhoneWaitHandle.WaitOne();

			lock (this.syncObj)
			{
				if (Disposed)
					throw new ObjectDisposedException(nameof (PhoneHostingService));
				try
				{
					var underlyingPhone = child.Host.Create(settings);
					phoneWrapper.SetUnderlyingPhone(underlyingPhone);
					return phoneWrapper;
				}
				catch (Exception)
				{
					// A failed Create leaves a running host with no phone, so it is stopped before
					// rethrowing, with Exited unhooked so that no new host is started.
					child.Process.Exited -= OnChildProcessExited;
					StopHost();
					throw;
				}
			}
		}

		void IPhoneHostingService.Connect(IPhoneHost phoneHost, int childProcessId)
		{
			if (phoneHost == null)
				throw new ArgumentNullException("phoneHost");

			lock (this.syncObj)
			{
				if (base.Disposed)
				{
					// A host that connects too late is shut down.
					phoneHost.Shutdown();
					return;
				}
				Process childProcess;
				try
				{
					childProcess = Process.GetProcessById(childProcessId);
				}
				catch (ArgumentException ex)
				{
					Log.Warn($"Couldn't find child process by pid={childProcessId} ({ex.Message}), restarting child process...");
					// The handle stays unset, so Start keeps waiting for the new host's Connect.
					this.StartHost();
					return;
				}
				// Exited is hooked before checking whether the process has already exited; in that
				// case the host is not stored and the waiter is not released.
				childProcess.EnableRaisingEvents = true;
				childProcess.Exited += this.OnChildProcessExited;
				if (childProcess.CheckHasExited(childProcessId, true, Log))
					return;
				this.child = (phoneHost, childProcess);
				this.underlyingPhoneWaitHandle.Set();
			}
		}

		private void StartHost()
		{
			var phoneHostPath = @"Brarovo.Softphone.Host.exe";
			var arguments = $"/l=\"{EscapeArgument(this.logsPath)}\" /p={this.pid}";
			// Standard error is redirected and read asynchronously, so the host's error output is
			// drained rather than left in the pipe.
			Process.Start(new ProcessStartInfo(phoneHostPath)
				{
					Arguments = arguments,
					CreateNoWindow = true,
					UseShellExecute = false,
					RedirectStandardError = true
				}).BeginErrorReadLine();
		}

		private static string EscapeArgument(string value)
		{
			// Quotes are removed so the value cannot end the surrounding quotes early, and
			// trailing backslashes are doubled so they do not escape the closing quote: C:\logs\
			// becomes C:\logs\\ and is parsed back as C:\logs\.
			var escaped = value.Replace("\"", string.Empty);
			var trailingBackslashes = escaped.Length - escaped.TrimEnd('\\').Length;
			return escaped + new string('\\', trailingBackslashes);
		}

		private void StopHost()
		{
			if (this.child.Process == null)
				return;
			Log.Debug($"Stopping phone host process...");
			try
			{
				// A graceful Shutdown over remoting is tried first and clears child on success; if
				// the host is unreachable its process is killed instead.
				this.child.Host.Shutdown();
				Log.Debug($"Phone host process has been stopped");
				this.child = (null, null);
				return;
			}
			catch (RemotingException ex)
			{
				Log.Warn($"Couldn't stop phone host process", ex);
			}
			try
			{
				this.child.Process.Kill();
				Log.Debug($"Phone host process has been killed");
			}
			catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
			{
				Log.Warn($"Couldn't kill host process: {ex.Message}");
			}
		}

		private void OnChildProcessExited(object sender, EventArgs e)
		{
			var process = (Process) sender;
			var exitCode = process.TryGetExitCode("", Log);
			Log.Debug($"Softphone host process {process.TryGetProcessId("", Log)} exited with code {exitCode?.ToString() ?? "<unknown>"}");
			// Open calls receive EndedByHost, and the wrapper reports no phone until the new host
			// is ready.
			this.phoneWrapper.ResetUnderlyingPhone();

			var startHostTime = TimeStamp.Now();
			this.StartHost();
			this.underlyingPhoneWaitHandle.WaitOne();

			//prevent excessive restarts
			var restartDelay = HostProcessRestartDelay - (TimeStamp.Now() - startHostTime);
			if (restartDelay > TimeSpan.Zero)
				Thread.Sleep(restartDelay);

			lock (this.syncObj)
			{
				// Dispose during the wait sets the handle, and this check then stops the restart.
				if (base.Disposed)
					return;
				try
				{
					var underlyingPhone = this.child.Host.Create(this.settings);
					this.phoneWrapper.SetUnderlyingPhone(underlyingPhone);
					underlyingPhone.Connect();
				}
				catch (Exception)
				{
					// Any failure stops the new host; the exception is not rethrown from the event
					// handler.
					StopHost();
				}
			}
		}

		private readonly PhoneSettings settings;
		private readonly string logsPath;
		private readonly object syncObj = new object();
		private readonly IChannel ipcChannel;
		/// <summary>
		/// Auto-reset: each Set releases one waiting Start or restart, then the handle closes
		/// again.
		/// </summary>
		private readonly AutoResetEvent underlyingPhoneWaitHandle = new AutoResetEvent(false);
		private readonly int pid = Process.GetCurrentProcess().Id;
		private readonly PhoneWrapper phoneWrapper;
		private (IPhoneHost Host, Process Process) child;
		private static readonly ILog Log = LogFactory.Instance.GetLogger<PhoneHostingService>();
		private static readonly TimeSpan HostProcessRestartDelay = TimeSpan.FromSeconds(1d);
	}
}
