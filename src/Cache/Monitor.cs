using System;
using System.Runtime.Caching;
using System.Threading;

namespace Replay.Common.Implementation.Cache
{
    /// <summary>
    /// Monitor the cache period.
    /// </summary>
    public class Monitor : ChangeMonitor
    {
        /// <summary>
        /// Unique id for change monitor.
        /// </summary>
        private readonly string _uniqueId;

        /// <summary>
        /// Timer to track cache period.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Is monitor disposed?
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Initialize a new instance of change monitor.
        /// </summary>
        /// <param name="updatePeriod">Cache period.</param>
        public Monitor(TimeSpan updatePeriod)
        {
            // Stays false if the GUID or timer creation throws, so the finally block can tell a
            // failed construction from a good one.
            var success = false;
            try
            {
                _uniqueId = Guid.NewGuid().ToString();
                // The timer fires every period and calls OnChanged, which tells the cache this
                // entry has changed, so a timer keeps firing until it is disposed.
                _timer = new Timer(OnChanged, null, updatePeriod, updatePeriod);
                success = true;
            }
            finally
            {
                //Start monitoring once construction is complete.
                InitializationComplete();

                // InitializationComplete must run before Dispose, because the base ChangeMonitor
                // does not allow disposal of an uninitialized monitor.
                if (!success)
                {
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Gets change monitor unique id.
        /// </summary>
        public override string UniqueId => _uniqueId;

        /// <summary>
        /// Dispose monitor.
        /// </summary>
        /// <param name="disposing">Is disposing?</param>
        protected override void Dispose(bool disposing)
        {
            // Guards against a second dispose call, so the timer is released only once.
            if (disposing && !_disposed)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }

                _disposed = true;
            }
        }
    }
}
