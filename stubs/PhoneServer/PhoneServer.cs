// Stand-in for the SIP phone server (registrar and PBX), which can't be had here: a plain line
// protocol over TCP on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Brarovo.Softphone.Stubs
{
	/// <summary>
	/// Answers REGISTER login password and UNREGISTER; relays VERB callId peer to the peer as
	/// VERB callId sender, or answers BYE callId peer when the peer is not registered.
	/// </summary>
	public sealed class PhoneServer : IDisposable
	{
		/// <summary>
		/// PhoneServer.exe port login:password ...
		/// </summary>
		public static void Main(string[] args)
		{
			var accounts = args.Skip(1).Select(x => x.Split(new[] { ':' }, 2)).ToDictionary(x => x[0], x => x[1]);
			using (var server = new PhoneServer(int.Parse(args[0]), accounts))
			{
				Console.WriteLine($"Phone server on 127.0.0.1:{server.Port}; Enter stops it.");
				// Without console input it runs until it is ended.
				if (Console.ReadLine() == null)
					Thread.Sleep(Timeout.Infinite);
			}
		}

		public PhoneServer(int port, IDictionary<string, string> accounts)
		{
			this.accounts = accounts;
			this.listener = new TcpListener(IPAddress.Loopback, port);
			this.listener.Start();
			new Thread(this.Accept) { IsBackground = true }.Start();
		}

		public int Port => ((IPEndPoint) this.listener.LocalEndpoint).Port;

		public void Dispose()
		{
			this.listener.Stop();
			lock (this.registered)
				this.clients.ForEach(x => x.Close());
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					var client = this.listener.AcceptTcpClient();
					new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException)
			{
				// Stopped by Dispose.
			}
		}

		private void Serve(TcpClient client)
		{
			string login = null;
			var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			lock (this.registered)
				this.clients.Add(client);
			try
			{
				var reader = new StreamReader(client.GetStream());
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					var parts = line.Split(' ');
					lock (this.registered)
					{
						if (parts[0] == "REGISTER" && parts.Length == 3)
						{
							var accepted = this.accounts.TryGetValue(parts[1], out var password) && password == parts[2];
							if (accepted)
							{
								this.Drop(login, writer);
								login = parts[1];
								this.registered[login] = writer;
							}
							Send(writer, accepted ? "OK" : "DENIED");
						}
						else if (parts[0] == "UNREGISTER")
						{
							this.Drop(login, writer);
							login = null;
							Send(writer, "OK");
						}
						else if (parts.Length == 3 && login != null)
						{
							if (this.registered.TryGetValue(parts[2], out var peer))
								Send(peer, $"{parts[0]} {parts[1]} {login}");
							else
								Send(writer, $"BYE {parts[1]} {parts[2]}");
						}
					}
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
			{
				// Closed by the phone or by Dispose.
			}
			lock (this.registered)
			{
				this.Drop(login, writer);
				this.clients.Remove(client);
			}
			client.Close();
		}

		/// <summary>
		/// Only the connection that holds the login drops it.
		/// </summary>
		private void Drop(string login, StreamWriter writer)
		{
			if (login != null && this.registered.TryGetValue(login, out var holder) && holder == writer)
				this.registered.Remove(login);
		}

		private static void Send(StreamWriter writer, string line)
		{
			try
			{
				writer.WriteLine(line);
			}
			catch (IOException)
			{
				// A broken peer must not end the sender's connection; its own reader drops it.
			}
		}

		private readonly IDictionary<string, string> accounts;
		private readonly TcpListener listener;
		private readonly Dictionary<string, StreamWriter> registered = new Dictionary<string, StreamWriter>();
		private readonly List<TcpClient> clients = new List<TcpClient>();
	}
}
