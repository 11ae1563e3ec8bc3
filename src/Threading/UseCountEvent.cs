/*
 * Counts open uses and exposes a wait handle that is signalled only while the count is zero. Each
 * Use call returns a wrapper that raises the count and resets the event on going from 0 to 1.
 * Disposing the wrapper lowers the count and sets the event again on reaching 0.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Replay.Common.Implementation.Threading
{
	public sealed class UseCountEvent : IDisposable
	{
		private ManualResetEvent _riseEvent;
		private long _usage;
		private readonly object _usageSync = new object();

		public UseCountEvent()
		{
			// Starts signalled because no use is open yet.
			_riseEvent = new ManualResetEvent(true);
		}

		~UseCountEvent()
		{
			Dispose(false);
		}

		public WaitHandle Handle => _riseEvent;

		public IDisposable Use()
		{
			return new UseWrapper(this);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_riseEvent != null)
				{
					_riseEvent.Dispose();
					_riseEvent = null;
				}
			}
		}

		private sealed class UseWrapper : IDisposable
		{
			private UseCountEvent _event;

			public UseWrapper(UseCountEvent @event)
			{
				_event = @event;
				lock (_event._usageSync)
				{
					// Example: two Use calls take the count to 1 (event reset) then 2 (no change);
					// disposing both takes it to 1, then 0, which sets the event.
					if (Interlocked.Increment(ref _event._usage) == 1)
					{
						_event._riseEvent.Reset();
					}
				}
			}

			~UseWrapper()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			[SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "disposing", Justification = "Dispose pattern")]
			private void Dispose(bool disposing)
			{
				if (_event != null)
				{
					lock (_event._usageSync)
					{
						if (Interlocked.Decrement(ref _event._usage) == 0)
						{
							_event._riseEvent.Set();
						}
					}
					// Clearing the reference makes a repeated Dispose a no-op, so each wrapper
					// lowers the count at most once.
					_event = null;
				}
			}
		}
	}
}
