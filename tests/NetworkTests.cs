/*
 * Runs NetworkEngine against a local GameServer, covering connecting through the NetworkUtils host
 * lists, requests with replies and timeouts, broadcast handlers, the key helpers and a
 * HeartBeatSender subclass. xUnit builds a new NetworkTests per test, so each test gets its own
 * server. The engine is one shared singleton that Dispose closes and waits on before the server
 * goes. Replies and events arrive only while frames run, so each test pumps them with
 * Frames.Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using GSocket;
using ProtoBuf;
using Stubs;
using Xunit;

namespace Tests
{
	[ProtoContract]
	public class Ping
	{
		[ProtoMember(1)] public int id;
		[ProtoMember(2)] public string text;
	}

	public class NetworkTests : IDisposable
	{
		readonly GameServer server = new GameServer();
		readonly NetworkEngine engine = NetworkEngine.GetInstance();

		/// <summary>As a game does it: Init, then the hosts, here pointed at the stand-in server.</summary>
		void Connect()
		{
			// The global host lists are pointed at this test's server before connecting.
			NetworkUtils.HOSTS = new[] { "127.0.0.1" };
			NetworkUtils.PORTS = new[] { server.port };
			engine.Init();
			engine.SetHosts(NetworkUtils.HOSTS, NetworkUtils.PORTS);
			Assert.True(Frames.Until(() => engine.connected));
		}

		/// <summary>A request's reply comes after every frame the server sent before it.</summary>
		void RoundTrip()
		{
			bool back = false;
			// Used after pushes that should reach no handler, so an unchanged count shows they
			// were dropped rather than still in flight.
			engine.SendRequest(100, 0, new byte[0], m => back = true);
			Assert.True(Frames.Until(() => back));
		}

		public void Dispose()
		{
			// Waits for the disconnect before stopping the server, so the next test starts from a
			// closed engine.
			engine.Close();
			Frames.Until(() => !engine.connected);
			server.Dispose();
		}

		[Fact]
		public void ConnectsExchangesRequestsTimesOutAndReconnects()
		{
			int connects = 0, disconnects = 0;
			engine.onConnect += e => connects++;
			engine.onDisconnect += e => disconnects++;
			Connect();
			Assert.Equal(1, connects);

			server.silent = true;
			string stale = null;
			// A silent server never replies, so this request can only time out after 300 ms; its
			// timeout handler still runs after the Close and ReConnect below.
			engine.SendRequest(7, 1, NetworkUtils.GetBytes("stale"), m => stale = "reply", m => stale = "timeout", 300);
			engine.Close();
			Assert.True(Frames.Until(() => !engine.connected));
			Frames.Run(5);
			Assert.Equal(1, disconnects);
			server.silent = false;
			engine.ReConnect();
			Assert.True(Frames.Until(() => engine.connected));
			Assert.Equal(2, connects);

			List<string> replies = new List<string>();
			Ping ping = null;
			engine.SendRequest(7, 1, NetworkUtils.GetBytes("first"), m => replies.Add(m.cmd + "/" + m.subcmd + " " + NetworkUtils.GetString(m.respondData)));
			engine.SendRequest(7, 1, NetworkUtils.GetBytes("second"), m => replies.Add(m.cmd + "/" + m.subcmd + " " + NetworkUtils.GetString(m.respondData)));
			engine.SendRequest<Ping>(7, 2, new Ping { id = 5, text = "pb" }, m => ping = (Ping)m.respondPbObject);
			// Replies come back in send order with cmd and subcmd; the typed request is serialized
			// from Ping and its reply arrives parsed in respondPbObject.
			Assert.True(Frames.Until(() => replies.Count == 2 && ping != null && stale != null));
			Assert.Equal(new[] { "7/1 first", "7/1 second" }, replies);
			Assert.Equal("timeout", stale);
			Assert.Equal(5, ping.id);
			Assert.Equal("pb", ping.text);

			server.silent = true;
			int timedOut = 0;
			// The timeout handler gets a message carrying the request's subcmd, 3.
			engine.SendRequest(7, 3, new byte[] { 1 }, m => replies.Add("late"), m => timedOut = m.subcmd, 200);
			Assert.True(Frames.Until(() => timedOut == 3));

			engine.Close();
			Assert.True(Frames.Until(() => !engine.connected));
			// After Dispose, GetInstance makes a new engine, and garbage collection does not
			// replace the one it then holds.
			engine.Dispose();
			DisposeAnEngine();
			NetworkEngine fresh = NetworkEngine.GetInstance();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Same(fresh, NetworkEngine.GetInstance());

			Assert.Equal("", NetworkUtils.GetString(null));
			Assert.Equal("héllo 你好", NetworkUtils.GetString(NetworkUtils.GetBytes("héllo 你好")));
		}

		/// <summary>
		/// Not inlined, so the engine it gets and disposes is referenced only inside this call.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void DisposeAnEngine() { NetworkEngine.GetInstance().Dispose(); }

		[Fact]
		public void BroadcastsReachEveryHandlerUntilRemoved()
		{
			Connect();
			List<string> got = new List<string>();
			Ping first = null, second = null;
			// Three handlers share 9/1, but parse adds nothing to got, so one push gives two
			// entries.
			OnRespond plain = m => got.Add("plain " + m.respondData.Length);
			OnRespond typed = m => got.Add("typed " + ((Ping)m.respondPbObject).text);
			OnRespond parse = m =>
			{
				// The second call, with empty bytes, returns the very object the first call parsed
				// for index 0.
				first = ((Boardcast)m).GetProto<Ping>(0, m.respondData);
				second = ((Boardcast)m).GetProto<Ping>(0, new byte[0]);
			};
			byte[] hi = ProtoBufUtils.GetBytes(new Ping { id = 1, text = "hi" });
			engine.AddRespond(9, 1, plain);
			engine.AddRespond<Ping>(9, 1, typed);
			engine.AddRespond(9, 1, parse);
			server.Push(9, 1, hi);
			Assert.True(Frames.Until(() => got.Count == 2));
			Assert.Equal(new[] { "plain " + hi.Length, "typed hi" }, got);
			Assert.Equal("hi", first.text);
			Assert.Same(first, second);

			engine.RemoveRespond(9, 1, plain);
			server.Push(9, 1, hi);
			RoundTrip();
			Assert.Equal("typed hi", got.Last());
			Assert.Equal(3, got.Count);

			// Without a handler argument every handler on 9/1 is removed, so only the 9/2 push
			// reaches plain.
			engine.RemoveRespond(9, 1);
			engine.AddRespond(9, 2, plain);
			server.Push(9, 1, hi);
			server.Push(9, 2, hi);
			RoundTrip();
			Assert.Equal(4, got.Count);
			// The test expects the reply to this 9/2 request and the 100/0 push both to reach
			// plain, with the request's own callback adding nothing.
			engine.SendRequest(9, 2, hi, m => got.Add("request"));
			engine.AddRespond(100, 0, plain);
			server.Push(100, 0, hi);
			Assert.True(Frames.Until(() => got.Count == 6));
			Assert.Equal(new[] { "plain " + hi.Length, "plain " + hi.Length }, got.Skip(4));
			engine.RemoveAllRespond();
			server.Push(9, 2, hi);
			RoundTrip();
			Assert.Equal(6, got.Count);
		}

		[Fact]
		public void KeysComeFromTheLibraryAndIdentityReachesIt()
		{
			const string md5 = "00112233445566778899aabbccddeeff";
			byte[] raw = Enumerable.Range(0, 16).Select(i => (byte)(i * 0x11)).ToArray();
			engine.Init();
			// The user name's UTF-8 bytes followed by the 16 bytes written in the md5 hex string.
			Assert.Equal(Encoding.UTF8.GetBytes("bob").Concat(raw), engine.GetAuthData("bob", md5));
			// Each expected byte is the input byte XOR the key byte at its index: 2 ^ 0x11 = 0x13,
			// 3 ^ 0x22 = 0x21.
			Assert.Equal(new byte[] { 0x01, 0x13, 0x21 }, engine.GetGtKey(md5, new byte[] { 1, 2, 3 }));

			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// The identity calls are checked by what they print, so Console.Out is captured and
			// restored in finally.
			Console.SetOut(output);
			try
			{
				engine.SetUUID("u1", "key");
				engine.SetUUID("u2", new byte[] { 1, 2, 3, 4 });
				engine.SetGroupID(42);
				Assert.True(Frames.Until(() => output.ToString().Contains("group id 42")));
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("uuid u1 gtkey key", output.ToString());
			Assert.Contains("uuid u2 gtkey 4 bytes", output.ToString());
		}

		/// <summary>The caller's part of a heartbeat: its timing, its request, and which replies count.</summary>
		class Beat : HeartBeatSender
		{
			public int replies;
			public Beat() { intervalMS = 50; maxIntervalMS = 5000; }
			/// <summary>
			/// True while the base class's ticker exists and runs.
			/// </summary>
			public bool ticking { get { return _ticker != null && _ticker.running; } }
			public int timeouts { get { return heartBeatTimeoutCount; } }
			protected override void Request(ref int cmd, ref int subcmd, ref byte[] request)
			{
				cmd = 1;
				subcmd = 99;
				request = NetworkUtils.GetBytes("beat");
			}
			protected override bool Respond(Message msg)
			{
				replies++;
				// Counts every reply but accepts only one whose text is beat.
				return NetworkUtils.GetString(msg.respondData) == "beat";
			}
		}

		[Fact]
		public void HeartbeatSendsWhileAnsweredAndGivesUpAfterThreeTimeouts()
		{
			Connect();
			Beat beat = new Beat();
			int over = 0, timeoutsAtFirst = 0;
			beat.onHeartBeatTryOver += b => { if (over++ == 0) timeoutsAtFirst = beat.timeouts; };
			beat.Start();
			Assert.True(Frames.Until(() => beat.replies >= 3));
			server.silent = true;
			Assert.True(Frames.Until(() => over >= 1));
			// Three unanswered beats in a row raise the first onHeartBeatTryOver.
			Assert.Equal(3, timeoutsAtFirst);
			beat.Stop();
			Assert.False(beat.ticking);
			// The first pause lets any beat in flight land; the second shows that no request
			// reaches the server after Stop.
			Thread.Sleep(100);
			int sent = server.requests;
			Thread.Sleep(200);
			Assert.Equal(sent, server.requests);

			beat.Start();
			Assert.True(beat.ticking);
			// Dropping the connection stops the ticker without a Stop call.
			server.DropClients();
			Assert.True(Frames.Until(() => !engine.connected && !beat.ticking));

			Connect();
			beat.Start();
			Assert.True(Frames.Until(() => server.requests > sent));
			// Dispose also stops sending, checked the same way as Stop.
			beat.Dispose();
			Thread.Sleep(100);
			sent = server.requests;
			Thread.Sleep(200);
			Assert.Equal(sent, server.requests);
		}
	}
}
