using System;
using System.Collections.Generic;
using Libs.Managers;
using Libs.Utils;
using UnityEngine;

namespace Libs.Threads
{
	/// <summary>
	/// Runs work queued from any thread on the main thread, in order, in its Update. The pump makes itself
	/// when the game loads.
	/// </summary>
	public class ThreadBridge : MonoBehaviour
	{
		private static readonly Queue<KeyValuePair<Delegate, object[]>> _queue = new Queue<KeyValuePair<Delegate, object[]>>();

		[RuntimeInitializeOnLoadMethod]
		private static void createPump()
		{
			SingletonManager.AddComponent<ThreadBridge>();
		}

		public static void ExecuteAtMainThread(Action action)
		{
			ExecuteAtMainThread(action, null);
		}

		public static void ExecuteAtMainThread(Delegate method, params object[] args)
		{
			lock (_queue)
			{
				_queue.Enqueue(new KeyValuePair<Delegate, object[]>(method, args));
			}
		}

		private void Update()
		{
			while (true)
			{
				KeyValuePair<Delegate, object[]> item;
				lock (_queue)
				{
					if (_queue.Count == 0)
					{
						return;
					}
					item = _queue.Dequeue();
				}
				try
				{
					item.Key.DynamicInvoke(item.Value);
				}
				catch (Exception e)
				{
					Log.Error(this, e.InnerException ?? e);
				}
			}
		}
	}
}
