using System;
using System.Threading;
using Libs.Utils;

namespace Libs.Threads
{
	public static class Loom
	{
		/// <summary>
		/// Starts a background thread on arg. In safe mode an exception is logged, not thrown on.
		/// </summary>
		public static Thread StartSingleThread(ParameterizedThreadStart start, object arg,
			ThreadPriority priority = ThreadPriority.Normal, bool safeMode = true)
		{
			Thread thread = new Thread(o => run(() => start(o), safeMode));
			thread.IsBackground = true;
			thread.Priority = priority;
			thread.Start(arg);
			return thread;
		}

		/// <summary>
		/// Hands action to ThreadBridge; with waitForExecution the caller waits until it has run.
		/// </summary>
		public static void DispatchToMainThread(Action<object> action, object arg,
			bool waitForExecution = false, bool safeMode = true)
		{
			ManualResetEvent done = waitForExecution ? new ManualResetEvent(false) : null;
			ThreadBridge.ExecuteAtMainThread(() =>
			{
				try
				{
					run(() => action(arg), safeMode);
				}
				finally
				{
					if (done != null)
					{
						done.Set();
					}
				}
			});
			if (done != null)
			{
				done.WaitOne();
				done.Close();
			}
		}

		private static void run(Action action, bool safeMode)
		{
			if (!safeMode)
			{
				action();
				return;
			}
			try
			{
				action();
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				Log.Error("Loom", e);
			}
		}
	}
}
