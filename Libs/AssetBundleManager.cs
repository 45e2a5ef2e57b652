using UnityEngine;

namespace Libs.Managers
{
	public static class AssetBundleManager
	{
		/// <summary>
		/// A new instance of the prefab at path, or null where there is none.
		/// </summary>
		public static GameObject InstantiateGameObject(string path)
		{
			GameObject prefab = Resources.Load<GameObject>(path);
			return prefab == null ? null : Object.Instantiate(prefab);
		}
	}
}
