using System.Collections.Generic;
using UnityEngine;

namespace Libs.Utils
{
	public static class Log
	{
		public static void Info(object target, params object[] args)
		{
			Debug.Log(GetDebugString(target, args));
		}

		public static void Warn(object target, params object[] args)
		{
			Debug.LogWarning(GetDebugString(target, args));
		}

		public static void Error(object target, params object[] args)
		{
			Debug.LogError(GetDebugString(target, args));
		}

		/// <summary>
		/// The target's name (a string as it is, else its type's name), then the args, joined with spaces.
		/// </summary>
		public static string GetDebugString(object target, params object[] args)
		{
			List<string> parts = new List<string>();
			if (target != null)
			{
				parts.Add(target as string ?? target.GetType().Name);
			}
			if (args != null)
			{
				foreach (object arg in args)
				{
					parts.Add(arg == null ? "null" : arg.ToString());
				}
			}
			return string.Join(" ", parts.ToArray());
		}
	}
}
