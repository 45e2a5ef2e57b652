using UnityEngine;

namespace Libs.Utils
{
	public static class GameObjectUtils
	{
		/// <summary>
		/// Puts child under parent, keeping its local layout.
		/// </summary>
		public static void AddChild(GameObject child, GameObject parent)
		{
			child.transform.SetParent(parent.transform, false);
		}
	}
}
