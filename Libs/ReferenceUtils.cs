using System;
using System.Collections.Generic;

namespace Libs.Utils
{
	/// <summary>
	/// A thread-safe count of live objects per type: Ref when one is made, UnRef (often on the finalizer
	/// thread) when it goes.
	/// </summary>
	public static class ReferenceUtils
	{
		private static readonly Dictionary<Type, int> _counts = new Dictionary<Type, int>();

		public static void Ref(object obj)
		{
			add(obj.GetType(), 1);
		}

		public static void UnRef(object obj)
		{
			add(obj.GetType(), -1);
		}

		private static void add(Type type, int delta)
		{
			lock (_counts)
			{
				int count;
				_counts.TryGetValue(type, out count);
				_counts[type] = count + delta;
			}
		}
	}
}
