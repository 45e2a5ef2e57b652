// Plays the host's part that Unity's player loop has: not part of Unity's API. A test or the example calls
// Frame() once a frame from its main thread; it also sets the mouse buttons and the resources, and counts
// GL.IssuePluginEvent calls. The engine's EventSystem is the host's part too: it calls OnPointer* itself.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class StandInHost
	{
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly HashSet<int> mouseButtons = new HashSet<int>();
		internal static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
		internal static int pluginEventCount;
		private static readonly HashSet<Assembly> _initialized = new HashSet<Assembly>();

		public static int PluginEventCount { get { return pluginEventCount; } }

		public static void SetMouseButton(int button, bool pressed)
		{
			if (pressed) mouseButtons.Add(button); else mouseButtons.Remove(button);
		}

		public static void AddResource(string path, Object asset) { resources[path] = asset; }

		internal static void Register(MonoBehaviour behaviour)
		{
			behaviours.Add(behaviour);
			behaviour.SendMessageByName("Awake");
		}

		/// <summary>One frame: new [RuntimeInitializeOnLoadMethod] methods run once, then Start and Update of
		/// the active enabled behaviours, then each running coroutine steps once.</summary>
		public static void Frame()
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (!_initialized.Add(assembly) || !Array.Exists(assembly.GetReferencedAssemblies(), a => a.Name == "UnityEngine")) continue;
				foreach (Type type in assembly.GetTypes())
				{
					foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) m.Invoke(null, null);
					}
				}
			}
			MonoBehaviour[] live = behaviours.ToArray();
			foreach (MonoBehaviour b in live)
			{
				if (!b.started && isRunning(b))
				{
					b.started = true;
					b.SendMessageByName("Start");
				}
			}
			foreach (MonoBehaviour b in live)
			{
				if (b.started && isRunning(b)) b.SendMessageByName("Update");
			}
			foreach (MonoBehaviour b in live)
			{
				foreach (Coroutine co in b.coroutines.ToArray())
				{
					if (b.coroutines.Contains(co)) b.Step(co);
				}
			}
		}

		private static bool isRunning(MonoBehaviour b)
		{
			return !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;
		}
	}
}
