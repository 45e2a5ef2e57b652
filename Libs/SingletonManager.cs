using UnityEngine;

namespace Libs.Managers
{
	/// <summary>
	/// Holds the singletons' components on one GameObject that lasts across scenes, made on first use.
	/// </summary>
	public static class SingletonManager
	{
		private static GameObject _root;

		public static T AddComponent<T>() where T : Component
		{
			if (_root == null)
			{
				_root = new GameObject("SingletonManager");
				Object.DontDestroyOnLoad(_root);
			}
			return _root.AddComponent<T>();
		}
	}
}
