// Stands in for LimitedConcurrencyLevelTaskScheduler of Microsoft's ParallelExtensionsExtras
// (samples for .NET 4), which no registry serves.
using System.Collections.Generic;
using System.Linq;

namespace System.Threading.Tasks.Schedulers
{
    /// <summary>
    /// Runs the queued tasks on the thread pool, at most the given number at a time, in queue order.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private readonly int _maxDegreeOfParallelism;
        private int _running;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
        {
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
            }

            _maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public override int MaximumConcurrencyLevel => _maxDegreeOfParallelism;

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                if (_running < _maxDegreeOfParallelism)
                {
                    _running++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => RunQueued(), null);
                }
            }
        }

        /// <summary>
        /// This stub inlines on any waiting thread, which can run tasks beyond the cap;
        /// ParallelExtensionsExtras inlines only on threads already running this scheduler's tasks.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (taskWasPreviouslyQueued && !TryDequeue(task))
            {
                return false;
            }

            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (_tasks)
            {
                return _tasks.Remove(task);
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_tasks)
            {
                return _tasks.ToArray();
            }
        }

        private void RunQueued()
        {
            while (true)
            {
                Task next;
                lock (_tasks)
                {
                    if (_tasks.Count == 0)
                    {
                        _running--;
                        return;
                    }

                    next = _tasks.First.Value;
                    _tasks.RemoveFirst();
                }

                TryExecuteTask(next);
            }
        }
    }
}
