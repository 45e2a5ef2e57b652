// Stand-in for the Unity engine: value types, assets, rendering calls, input, resources, logging (it never throws) and attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white { get { return new Color(1f, 1f, 1f); } }
		public override string ToString() { return string.Format("RGBA({0}, {1}, {2}, {3})", r, g, b, a); }
	}

	public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

	public enum FilterMode { Point, Bilinear, Trilinear }

	public class Texture : Object
	{
		private static long _lastPointer;
		private readonly IntPtr _pointer = new IntPtr(System.Threading.Interlocked.Increment(ref _lastPointer));

		public int width { get; protected set; }
		public int height { get; protected set; }
		public FilterMode filterMode { get; set; }

		/// <summary>No graphics device here: a distinct non-zero handle a texture.</summary>
		public IntPtr GetNativeTexturePtr() { return _pointer; }
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width;
			this.height = height;
			this.format = format;
		}

		public TextureFormat format { get; private set; }

		/// <summary>
		/// Empty: Unity uploads the texture's pixels to the graphics card; here there are no pixels
		/// or device.
		/// </summary>
		public void Apply() { }
	}

	public class Material : Object
	{
		public Texture mainTexture { get; set; }
	}

	public class MeshRenderer : Component
	{
		private Material _material;
		public Material material { get { return _material ?? (_material = new Material()); } set { _material = value; } }
	}

	public static class GL
	{
		/// <summary>
		/// Only counts the call for StandInHost; Unity hands the event ID to a native rendering
		/// plugin.
		/// </summary>
		public static void IssuePluginEvent(int eventID)
		{
			System.Threading.Interlocked.Increment(ref StandInHost.pluginEventCount);
		}
	}

	public sealed class WaitForEndOfFrame { }

	public static class Input
	{
		public static bool GetMouseButton(int button) { return StandInHost.mouseButtons.Contains(button); }
	}

	public static class Resources
	{
		/// <summary>
		/// Only paths given to StandInHost.AddResource are found; Unity searches the project's
		/// Resources folders.
		/// </summary>
		public static T Load<T>(string path) where T : Object
		{
			Object o;
			return StandInHost.resources.TryGetValue(path, out o) ? o as T : null;
		}
	}

	public static class Debug
	{
		public static void Log(object message) { Write(message); }
		public static void LogWarning(object message) { Write("Warning: " + message); }
		public static void LogError(object message) { Write("Error: " + message); }

		// Unity's Debug does not throw; at shutdown Mono may close the console before a finalizer logs.
		static void Write(object line) { try { Console.WriteLine(line); } catch (Exception) { } }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute { }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
