/*
 * Ticks on a background thread that Start creates when the timer is not running: the thread waits
 * on _lock, counts the tick, then raises onTicker outside the lock. Start, Stop and the last
 * counted tick bump _generation, so a thread holding an older number skips or leaves its wait and
 * returns; Stop's PulseAll cuts a wait short. _count is kept across Stop and Start and is cleared
 * only by Reset.
 */
using System;
using System.Threading;
using Libs.Core;

namespace Libs.Threads
{
	/// <summary>
	/// Ticks onTicker on its own thread: first after delayMS, then every intervalMS, repeatCount times
	/// (0 = without end).
	/// </summary>
	public class ThreadTimer : IDisposable
	{
		public event Listener<ThreadTimer> onTicker;

		private readonly object _lock = new object();
		private int _delayMS;
		private int _intervalMS;
		private int _repeatCount;
		private int _count;
		private int _generation;

		public ThreadTimer(int delayMS, int intervalMS, int repeatCount)
		{
			_delayMS = delayMS;
			_intervalMS = intervalMS;
			_repeatCount = repeatCount;
		}

		public bool running { get; private set; }

		public void Start()
		{
			lock (_lock)
			{
				if (running)
				{
					return;
				}
				running = true;
				int generation = ++_generation;
				Thread thread = new Thread(() => tick(generation));
				thread.IsBackground = true;
				thread.Start();
			}
		}

		public void Stop()
		{
			lock (_lock)
			{
				running = false;
				_generation++;
				Monitor.PulseAll(_lock);
			}
		}

		public void Reset()
		{
			lock (_lock)
			{
				_count = 0;
			}
		}

		private void tick(int generation)
		{
			int wait = _delayMS;
			while (true)
			{
				lock (_lock)
				{
					if (generation == _generation)
					{
						Monitor.Wait(_lock, wait);
					}
					if (generation != _generation)
					{
						return;
					}
					_count++;
					// With repeatCount 3, the third tick stops the timer, yet it still raises
					// onTicker.
					if (_repeatCount > 0 && _count >= _repeatCount)
					{
						running = false;
						_generation++;
					}
				}
				Listener<ThreadTimer> handler = onTicker;
				if (handler != null)
				{
					handler(this);
				}
				wait = _intervalMS;
			}
		}

		public void Dispose()
		{
			Stop();
			onTicker = null;
		}
	}
}
