using System;

namespace Libs.Core
{
	/// <summary>
	/// Marks a static method that native code calls back, so that AOT builds can hand it to native code.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class MonoPInvokeCallbackAttribute : Attribute
	{
		public MonoPInvokeCallbackAttribute(Type type)
		{
			this.type = type;
		}

		public Type type { get; private set; }
	}
}
