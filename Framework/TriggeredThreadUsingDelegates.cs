/*
 * Runs work off the caller's thread. TriggeredThreadUsingDelegates queues items and one background
 * thread hands each to the ExecuteTask handlers in arrival order; it is woken by a signal or, at
 * the latest, after each timeout. TimerReplacement wraps a System.Threading.Timer that raises
 * Elapsed periodically. Exceptions from handlers are logged and do not end the worker or the
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework
{
	public delegate void ExecuteTaskDelegate(object arg);

	public delegate void IntervalElapsedEventHandler();

	/// <summary>
	/// A worker thread that runs ExecuteTask for each enqueued item, in order; items beyond
	/// MaxQueueSize are dropped.
	/// </summary>
	public class TriggeredThreadUsingDelegates
	{
		private readonly string _name;
		private readonly int _timeoutMs;
		private readonly Queue<object> _queue = new Queue<object>();
		private readonly AutoResetEvent _signal = new AutoResetEvent(false);
		private Thread _thread;
		private volatile bool _running;

		public event ExecuteTaskDelegate ExecuteTask;

		public IAgentLog Logger { get; set; }

		public int MaxQueueSize { get; set; }

		public TriggeredThreadUsingDelegates(string name, int timeoutMs)
		{
			this._name = name;
			this._timeoutMs = timeoutMs;
			this.MaxQueueSize = int.MaxValue;
		}

		public int PendingItems
		{
			get { lock (_queue) { return _queue.Count; } }
		}

		public void Start()
		{
			if (_running)
			{
				return;
			}
			_running = true;
			_thread = new Thread(Run) { Name = _name, IsBackground = true };
			_thread.Start();
		}

		public void Stop()
		{
			_running = false;
			_signal.Set();
			// Join is skipped when Stop runs on the worker itself, from within a task, because
			// that thread cannot end while it waits for itself. Otherwise the wait lasts at most
			// the timeout.
			if (_thread != null && _thread != Thread.CurrentThread)
			{
				_thread.Join(_timeoutMs);
			}
			_thread = null;
		}

		public void Enqueue(object item)
		{
			lock (_queue)
			{
				if (_queue.Count >= MaxQueueSize)
				{
					if (Logger != null)
					{
						Logger.Warn(_name + ": queue is full, item dropped.");
					}
					return;
				}
				_queue.Enqueue(item);
			}
			// The signal is set outside the lock. Several Sets before the worker waits wake it
			// once, and the inner loop then drains every queued item.
			_signal.Set();
		}

		private void Run()
		{
			while (_running)
			{
				// A timeout just re-checks the queue and _running, so an item is picked up within
				// one timeout even if its signal was consumed earlier.
				_signal.WaitOne(_timeoutMs);
				object item;
				// _running is checked before each item so Stop takes effect between items;
				// anything still queued stays in the queue.
				while (_running && TryDequeue(out item))
				{
					try
					{
						ExecuteTaskDelegate task = ExecuteTask;
						if (task != null)
						{
							task(item);
						}
					}
					catch (Exception ex)
					{
						if (Logger != null)
						{
							Logger.ErrorFormat("{0}: task failed: {1}", _name, ex.Message);
						}
					}
				}
			}
		}

		private bool TryDequeue(out object item)
		{
			lock (_queue)
			{
				item = _queue.Count > 0 ? _queue.Dequeue() : null;
				return item != null;
			}
		}
	}

	/// <summary>
	/// Raises Elapsed every Interval milliseconds while Enabled; a new Interval takes effect at once.
	/// </summary>
	public class TimerReplacement
	{
		private readonly string _name;
		private readonly IAgentLog _logger;
		private readonly Timer _timer;
		private int _interval;
		private bool _enabled;

		public event IntervalElapsedEventHandler Elapsed;

		public TimerReplacement(string name, IAgentLog logger, int intervalMs)
		{
			this._name = name;
			this._logger = logger;
			this._interval = intervalMs;
			this._timer = new Timer(state => OnElapsed(), null, Timeout.Infinite, Timeout.Infinite);
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; Reset(); }
		}

		public int Interval
		{
			get { return _interval; }
			set { _interval = value; Reset(); }
		}

		private void Reset()
		{
			// Timeout.Infinite as both due time and period halts the timer. Otherwise the next
			// tick comes one full interval after the change: setting Interval to 5000 restarts the
			// wait at 5 s.
			int due = _enabled ? _interval : Timeout.Infinite;
			_timer.Change(due, due);
		}

		private void OnElapsed()
		{
			try
			{
				IntervalElapsedEventHandler handler = Elapsed;
				// _enabled is checked again because a callback the timer has already queued can
				// still run after Enabled is set to false.
				if (_enabled && handler != null)
				{
					handler();
				}
			}
			catch (Exception ex)
			{
				_logger.ErrorFormat("{0}: {1}", _name, ex.Message);
			}
		}
	}
}
