// The host's part, as a Unity scene and the engine would play it: a DataGrid clicked through the EventSystem's
// calls, one request through NetworkEngine to the stand-in game server, and a stream played by GPlayer.Player,
// all driven by StandInHost frames. The engine's own log lines are left out of what it prints.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GPlayer;
using GSocket;
using Stubs;
using UGUIExt;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class Program
{
	static int Main(string[] args)
	{
		TextWriter output = Console.Out;
		Console.SetOut(TextWriter.Null);

		GameObject gridObject = new GameObject("Grid", typeof(RectTransform));
		GameObject template = new GameObject("Template", typeof(RectTransform), typeof(RawImage), typeof(SelectableGraphic));
		template.AddComponent<AbstractCell>().graphicGroup = new[] { template.GetComponent<SelectableGraphic>() };
		template.transform.SetParent(gridObject.transform, false);
		DataGrid grid = gridObject.AddComponent<DataGrid>();
		grid.datalist = args.Length > 0 ? args : new object[] { "a", "b", "c" };
		StandInHost.Frame();
		AbstractCell cell = grid.GetComponentsInChildren<AbstractCell>()[grid.datalist.Length - 1];
		PointerEventData click = new PointerEventData { button = PointerEventData.InputButton.Left };
		cell.OnPointerEnter(click);
		StandInHost.SetMouseButton(0, true);
		cell.OnPointerDown(click);
		StandInHost.SetMouseButton(0, false);
		cell.OnPointerUp(click);
		cell.OnPointerClick(click);
		output.WriteLine("grid: " + grid.datalist.Length + " cells, clicked " + cell.name + ", selected index " + grid.selectedIndex + " item " + grid.selectedItem);

		using (GameServer server = new GameServer())
		{
			NetworkUtils.HOSTS = new[] { "127.0.0.1" };
			NetworkUtils.PORTS = new[] { server.port };
			NetworkEngine engine = NetworkEngine.GetInstance();
			engine.Init();
			engine.SetHosts(NetworkUtils.HOSTS, NetworkUtils.PORTS);
			string reply = null;
			if (!Frames(() => engine.connected)) return fail(output, "no connection to the game server");
			engine.SendRequest(1, 1, NetworkUtils.GetBytes("hello"), msg => reply = NetworkUtils.GetString(msg.respondData));
			if (!Frames(() => reply != null)) return fail(output, "no reply");
			output.WriteLine("network: connected to 127.0.0.1:" + server.port + ", reply \"" + reply + "\"");
			engine.Close();
		}

		Player player = Player.GetInstance();
		player.onStateChanged += (p, from, to) => output.WriteLine("player: " + from + " -> " + to);
		player.Play("rtmp://127.0.0.1/live/example");
		if (!Frames(() => player.currentState == GPlayer.StateEnum.Playing)) return fail(output, "the player did not play");
		player.Stop();
		return 0;
	}

	/// <summary>Runs frames until the condition holds, for five seconds at most.</summary>
	static bool Frames(Func<bool> condition)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!condition())
		{
			if (watch.ElapsedMilliseconds > 5000) return false;
			StandInHost.Frame();
			Thread.Sleep(10);
		}
		return true;
	}

	static int fail(TextWriter output, string why)
	{
		output.WriteLine("failed: " + why);
		return 1;
	}
}
