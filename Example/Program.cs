using System;
using System.Reactive.Concurrency;
using Brarovo.Softphone.Shared;

namespace Brarovo.Softphone.Example
{
	/// <summary>
	/// Brarovo.Softphone.Example.exe address port login password [number]: connects a phone, prints
	/// and accepts incoming calls, calls the number when given, and disposes the phone on Enter.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			using (var phone = PhoneFactory.Create(
				args[0], int.Parse(args[1]), args[2], args[3], false, null, null, NatTraversalMethod.None, string.Empty, false,
				3600, KeepAliveMode.None, 30, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), false, "logs", Scheduler.Default))
			{
				phone.Connect();
				Console.WriteLine($"Phone state: {phone.State}");
				phone.IncomingCalls.Subscribe(call =>
				{
					Console.WriteLine($"Incoming call {call.CallId} from {call.Party}");
					call.Accept();
				});
				if (args.Length > 4)
				{
					var call = phone.Call(args[4]);
					call.StateChanges.Subscribe(state => Console.WriteLine($"Call to {call.Party}: {state}"));
				}
				Console.ReadLine();
			}
		}
	}
}
