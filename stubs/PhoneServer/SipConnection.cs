// Stand-in for the VoIP SIP stack that the host's phone runs on, which no registry here serves: a
// connection to the stand-in phone server.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Brarovo.Softphone.Stubs
{
	/// <summary>
	/// A connection to the stand-in phone server: registration, call messages out, and events for
	/// the messages that the server relays.
	/// </summary>
	public sealed class SipConnection : IDisposable
	{
		public SipConnection(string address, int port, TimeSpan timeout, Action<string> trace = null)
		{
			this.timeout = timeout;
			this.trace = trace;
			var connecting = this.client.BeginConnect(address, port, null, null);
			if (!connecting.AsyncWaitHandle.WaitOne(timeout))
			{
				this.client.Close();
				throw new TimeoutException($"No answer from {address}:{port} within {timeout}");
			}
			this.client.EndConnect(connecting);
			this.writer = new StreamWriter(this.client.GetStream()) { AutoFlush = true };
			new Thread(this.Read) { IsBackground = true }.Start();
		}

		/// <summary>
		/// A relayed message: verb, call id and the sender.
		/// </summary>
		public event Action<string, string, string> MessageReceived;

		/// <summary>
		/// The connection was closed, by the server or by Dispose.
		/// </summary>
		public event Action Closed;

		public bool Register(string login, string password)
		{
			return this.Request($"REGISTER {login} {password}", this.timeout) == "OK";
		}

		public void Unregister(TimeSpan timeout)
		{
			this.Request("UNREGISTER", timeout);
		}

		public void Send(string verb, string callId, string peer)
		{
			this.Write($"{verb} {callId} {peer}");
		}

		public void Dispose()
		{
			this.client.Close();
		}

		private string Request(string line, TimeSpan timeout)
		{
			this.Write(line);
			if (!this.replies.TryTake(out var reply, timeout))
				throw new TimeoutException($"No answer to {line.Split(' ')[0]} within {timeout}");
			return reply;
		}

		private void Write(string line)
		{
			lock (this.writer)
			{
				this.trace?.Invoke("-> " + line);
				this.writer.WriteLine(line);
			}
		}

		private void Read()
		{
			try
			{
				var reader = new StreamReader(this.client.GetStream());
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					this.trace?.Invoke("<- " + line);
					var parts = line.Split(' ');
					if (parts.Length == 3)
						this.MessageReceived?.Invoke(parts[0], parts[1], parts[2]);
					else
						this.replies.Add(line);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
			{
				// Closed by Dispose.
			}
			this.Closed?.Invoke();
		}

		private readonly TcpClient client = new TcpClient();
		private readonly StreamWriter writer;
		private readonly BlockingCollection<string> replies = new BlockingCollection<string>();
		private readonly TimeSpan timeout;
		private readonly Action<string> trace;
	}
}
