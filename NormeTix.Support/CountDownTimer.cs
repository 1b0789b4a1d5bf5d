/*
 * A one-shot countdown built on System.Timers.Timer. Start arms the timer for the full TimeSpan
 * and records the start time, and Stop freezes the remaining time. When the period runs out, the
 * Elapsed handler zeroes the remainder and raises Tick. TimeRemaining is computed from the wall
 * clock while the timer runs and read from the stored field otherwise. Changing TimeSpan takes
 * effect only at the next Start or Reset.
 */
using System;
using System.Timers;

namespace NormeTix.Support
{
	public class CountDownTimer : IDisposable
	{
		private TimeSpan timeSpan = TimeSpan.FromSeconds(1);
		private DateTime startTime;
		private Timer timer;
		private TimeSpan timeRemaining;
		private bool isDisposed;
		private EventHandler eventHandler;

		public CountDownTimer()
		{
			timer = new Timer();
			// The timer fires once per Start and does not repeat on its own.
			timer.AutoReset = false;
			timer.Elapsed += timer_Elapsed;
			timeRemaining = TimeSpan.Zero;
		}

		public CountDownTimer(TimeSpan timeSpan) : this()
		{
			TimeSpan = timeSpan;
		}

		public event EventHandler Tick
		{
			add
			{
				EventHandler current, combined;
				// This is a lock-free subscribe. If another thread swaps the delegate between the
				// read and the exchange, the loop retries with the new value.
				do
				{
					current = eventHandler;
					combined = (EventHandler) Delegate.Combine(current, value);
				} while (System.Threading.Interlocked.CompareExchange(ref eventHandler, combined, current) != current);
			}
			remove
			{
				EventHandler current, combined;
				do
				{
					current = eventHandler;
					combined = (EventHandler) Delegate.Remove(current, value);
				} while (System.Threading.Interlocked.CompareExchange(ref eventHandler, combined, current) != current);
			}
		}

		public bool IsEnabled
		{
			get { return timer.Enabled; }
		}

		public TimeSpan TimeRemaining
		{
			get
			{
				if (timer.Enabled)
				{
					return TimeSpan - (DateTime.Now - startTime);
				} 
				else
				{
					return timeRemaining;
				}
			}
		}

		public TimeSpan TimeSpan
		{
			get { return timeSpan; }
			set { timeSpan = value; }
		}

		~CountDownTimer()
		{
			Dispose(DisposeSource.Finalizer);
		}

		private void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			timer.Stop();
			timeRemaining = TimeSpan.Zero;
			OnTick();
		}
		
		public void Reset()
		{
			var wasRunning = timer.Enabled;
			if (wasRunning)
			{
				// Start always begins a full period, so Reset on a running timer restarts it from
				// TimeSpan.
				Stop();
				Start(resetIfRunning: false);
			}
			else
			{
				timer.Interval = timeSpan.TotalMilliseconds;
				timeRemaining = timeSpan;
			}
		}

		public void Start(bool resetIfRunning = false)
		{
			if (!timer.Enabled)
			{
				timer.Interval = timeSpan.TotalMilliseconds;
				startTime = DateTime.Now;
				timeRemaining = timeSpan;
				timer.Start();
			}
			else if (resetIfRunning)
			{
				Reset();
			}
		}

		public void Restart()
		{
			Reset();
			Start(resetIfRunning: false);
		}

		public void Stop()
		{
			if (timer.Enabled)
			{
				timer.Stop();
				// For example, a 10 s span stopped 3 s after Start leaves 7 s, yet a later Start
				// still runs the full 10 s.
				timeRemaining = TimeSpan - (DateTime.Now - startTime);
			}
		}

		protected virtual void OnTick()
		{
			if (eventHandler != null) eventHandler(this, EventArgs.Empty);
		}

		public void Dispose()
		{
			if (!isDisposed)
			{
				isDisposed = true;
				Dispose(DisposeSource.Dispose);
				GC.SuppressFinalize(this);
			}
		}

		protected virtual void Dispose(DisposeSource source)
		{
			// The finalizer path leaves the timer alone, because it may already have been
			// finalized.
			if (source == DisposeSource.Dispose)
			{
				timer.Dispose();
				timer = null;
			}
		}
	}
}
