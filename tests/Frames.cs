using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Tests
{
	/// <summary>Runs StandInHost frames as Unity would, until a condition holds or a few seconds pass.</summary>
	static class Frames
	{
		public static bool Until(Func<bool> condition, int timeoutMS = 5000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > timeoutMS) return false;
				StandInHost.Frame();
				Thread.Sleep(5);
			}
			return true;
		}

		public static void Run(int count)
		{
			for (int i = 0; i < count; i++) StandInHost.Frame();
		}
	}
}
