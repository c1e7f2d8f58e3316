using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brarovo.Framework.Common;
using Brarovo.Framework.Src;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Hosting;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Brarovo.Softphone.Host
{
	/// <summary>
	/// The host program: started by the library's PhoneHostingService as
	/// <c>Brarovo.Softphone.Host.exe /l="logs folder" /p=caller pid</c>, it hands the service this
	/// host and serves one phone until Shutdown.
	/// </summary>
	internal sealed class PhoneHost : DisconnectableMarshalByRefObject, IPhoneHost
	{
		public static void Main(string[] args)
		{
			var logsPath = GetArgument(args, "/l=");
			var callerId = int.Parse(GetArgument(args, "/p="));
			var appender = new FileAppender
			{
				File = Path.Combine(logsPath, "Brarovo.Softphone.Host.log"),
				Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
			};
			appender.ActivateOptions();
			BasicConfigurator.Configure(appender);

			var pid = Process.GetCurrentProcess().Id;
			RemotingHelper.CreateAndRegisterIpcChannel(RemotingHelper.GetChannelName(nameof(IPhoneHost), pid), true);
			var channelName = RemotingHelper.GetChannelName(nameof(IPhoneHostingService), callerId);
			var version = AssemblyHelper.GetAssemblyVersion(Assembly.GetEntryAssembly());
			var service = (IPhoneHostingService) Activator.GetObject(
				typeof(IPhoneHostingService), $"ipc://{channelName}/v{version}/HostingService");
			var host = new PhoneHost();
			service.Connect(host, pid);
			// A caller that dies without shutting the host down leaves nobody to serve.
			var caller = Process.GetProcessById(callerId);
			while (!host.shutdown.WaitOne(1000) && !caller.HasExited)
			{
			}
		}

		public IPhone Create(PhoneSettings settings)
		{
			this.phone = new HostPhone(settings);
			return this.phone;
		}

		/// <summary>
		/// Disposes the phone before returning, while the caller can still be reached.
		/// </summary>
		public void Shutdown()
		{
			try
			{
				this.phone?.Dispose();
			}
			catch (Exception ex)
			{
				Log.Warn($"Couldn't dispose the phone: {ex.Message}");
			}
			this.shutdown.Set();
		}

		private static string GetArgument(string[] args, string prefix)
		{
			return args.First(x => x.StartsWith(prefix)).Substring(prefix.Length).Trim('"');
		}

		private readonly ManualResetEvent shutdown = new ManualResetEvent(false);
		private HostPhone phone;
		private static readonly ILog Log = LogFactory.Instance.GetLogger<PhoneHost>();
	}
}
