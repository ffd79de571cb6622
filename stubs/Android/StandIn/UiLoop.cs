// Stand-in for Android's main Looper: one UI thread with a message queue, exposed as its SynchronizationContext.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.StandIn
{
	/// <summary>The UI thread: runs posted work one item at a time; `await` on it returns to it.</summary>
	public sealed class UiLoop : SynchronizationContext
	{
		readonly object gate = new object();
		readonly Queue<Action> queue = new Queue<Action>();
		readonly List<(DateTime due, long seq, Action action)> delayed = new List<(DateTime, long, Action)>();
		readonly Thread thread;
		readonly Action<Exception> onError;
		long seq;
		bool busy;
		bool stopped;

		internal UiLoop(Action<Exception> onError)
		{
			this.onError = onError;
			thread = new Thread(Run) { IsBackground = true, Name = "main" };
			thread.Start();
		}

		public bool IsUiThread => Thread.CurrentThread == thread;

		public void Post(Action action)
		{
			lock (gate)
			{
				if (stopped) return;
				queue.Enqueue(action);
				Monitor.PulseAll(gate);
			}
		}

		public void PostDelayed(Action action, long delayMillis)
		{
			if (delayMillis <= 0) { Post(action); return; }
			lock (gate)
			{
				delayed.Add((DateTime.UtcNow.AddMilliseconds(delayMillis), ++seq, action));
				Monitor.PulseAll(gate);
			}
		}

		public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

		public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

		public override SynchronizationContext CreateCopy() => this;

		/// <summary>Runs the action on the UI thread and waits for it; its exception is thrown here.</summary>
		public void Invoke(Action action)
		{
			if (IsUiThread) { action(); return; }
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try { action(); }
					catch (Exception e) { error = e; }
					finally { done.Set(); }
				});
				while (!done.Wait(100))
					lock (gate)
						if (stopped) return;
			}
			if (error != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
		}

		public T Invoke<T>(Func<T> func)
		{
			T result = default;
			Invoke(() => { result = func(); });
			return result;
		}

		/// <summary>No queued work, nothing running and nothing delayed that falls due within `soon`.</summary>
		public bool IsIdle(TimeSpan soon)
		{
			lock (gate)
			{
				if (busy || queue.Count > 0) return false;
				var limit = DateTime.UtcNow + soon;
				foreach (var d in delayed)
					if (d.due <= limit) return false;
				return true;
			}
		}

		internal void Stop()
		{
			lock (gate)
			{
				stopped = true;
				queue.Clear();
				delayed.Clear();
				Monitor.PulseAll(gate);
			}
		}

		void Run()
		{
			SetSynchronizationContext(this);
			while (true)
			{
				Action next = null;
				lock (gate)
				{
					busy = false;
					while (next == null)
					{
						if (stopped) return;
						var now = DateTime.UtcNow;
						delayed.Sort((a, b) => a.due != b.due ? a.due.CompareTo(b.due) : a.seq.CompareTo(b.seq));
						while (delayed.Count > 0 && delayed[0].due <= now)
						{
							queue.Enqueue(delayed[0].action);
							delayed.RemoveAt(0);
						}
						if (queue.Count > 0)
						{
							next = queue.Dequeue();
							busy = true;
						}
						else if (delayed.Count > 0)
							Monitor.Wait(gate, delayed[0].due - now + TimeSpan.FromMilliseconds(1));
						else
							Monitor.Wait(gate);
					}
				}
				// An exception from posted work goes to onError, and the loop keeps taking items.
				// On Android an uncaught exception on the main thread ends the app.
				try { next(); }
				catch (Exception e) { onError(e); }
			}
		}
	}
}
