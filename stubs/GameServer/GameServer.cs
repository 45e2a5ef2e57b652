// Stand-in for the game server, which is not rebuilt: listens on 127.0.0.1 (port 0 = any free port) and answers
// each request frame (cmd, subcmd, seq, size, all big-endian, then size bytes) with the same cmd, subcmd, seq and
// payload. It can push a frame to its clients, stay silent, and drop its clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
	public class GameServer : IDisposable
	{
		private readonly TcpListener _listener;
		private readonly List<TcpClient> _clients = new List<TcpClient>();
		private int _requests;

		public GameServer(int port = 0)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			new Thread(accept) { IsBackground = true }.Start();
		}

		public int port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

		/// <summary>When set, requests are read but not answered.</summary>
		public bool silent { get; set; }

		/// <summary>How many request frames have come in.</summary>
		public int requests { get { return _requests; } }

		public void Push(int cmd, int subcmd, byte[] payload)
		{
			foreach (TcpClient client in clients()) write(client, cmd, subcmd, 0, payload);
		}

		public void DropClients()
		{
			foreach (TcpClient client in clients()) client.Close();
		}

		public void Dispose()
		{
			_listener.Stop();
			DropClients();
		}

		private TcpClient[] clients()
		{
			lock (_clients) return _clients.ToArray();
		}

		private void accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = _listener.AcceptTcpClient();
					lock (_clients) _clients.Add(client);
					new Thread(() => serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception) { } // the listener stopped
		}

		private void serve(TcpClient client)
		{
			try
			{
				BinaryReader reader = new BinaryReader(client.GetStream());
				while (true)
				{
					int cmd = readInt(reader), subcmd = readInt(reader), seq = readInt(reader);
					byte[] payload = reader.ReadBytes(readInt(reader));
					Interlocked.Increment(ref _requests);
					if (!silent) write(client, cmd, subcmd, seq, payload);
				}
			}
			catch (Exception) { } // the client went away
			lock (_clients) _clients.Remove(client);
			client.Close();
		}

		private static int readInt(BinaryReader reader)
		{
			return IPAddress.NetworkToHostOrder(reader.ReadInt32());
		}

		private static void write(TcpClient client, int cmd, int subcmd, int seq, byte[] payload)
		{
			MemoryStream frame = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(frame);
			foreach (int v in new[] { cmd, subcmd, seq, payload.Length }) writer.Write(IPAddress.HostToNetworkOrder(v));
			writer.Write(payload);
			lock (client)
			{
				try { client.GetStream().Write(frame.ToArray(), 0, (int)frame.Length); }
				catch (Exception) { } // the client went away
			}
		}
	}
}
