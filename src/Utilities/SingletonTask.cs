namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;

    using Replay.Logging;

    /// <summary>
    /// Executes and shares result of system intensive tasks.
    /// </summary>
    /// <typeparam name="TResult">the task's result</typeparam>
    public class SingletonTask<TResult>
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private Task<TResult> _taskInstance;

        /// <summary>
        /// Run the requested task only if it not already running.
        /// If the requested task is already running will wait for the result of the current running task.
        /// </summary>
        /// <param name="function">the task.</param>
        /// <param name="cancellationToken">a way to cancel the task.</param>
        /// <returns>task's result.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The object 'newTask' cannot be disposed here because it might be used by other threads.")]
        public TResult Execute(Func<TResult> function, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            // The task is created but not started, so a caller that loses the race below never
            // runs its own copy of the function.
            var taskInstance = Task.Factory.Create(() => function.Invoke());
            // Only the first caller stores its task; everyone else gets back the task already
            // stored and waits on that one instead.
            var currentTask = Interlocked.CompareExchange(ref this._taskInstance, taskInstance, null);

            try
            {
                // if task does not already exist then start new task
                // with a continuation that resets the task to null.
                if (currentTask == null)
                {
                    // Clearing the field once the task ends, whether it fails or not, lets the
                    // next Execute start a fresh run rather than reuse a finished result.
                    taskInstance.ContinueWith<Task<TResult>>(_ =>
                    {
                        this._taskInstance = null;
                        return null;
                    });

                    taskInstance.Start(TaskScheduler.Default);
                    // Cancelling only stops this caller's wait; the shared task keeps running for
                    // the other callers.
                    taskInstance.Wait(cancellationToken);
                    return taskInstance.Result;
                }

                // A call made from inside the running task would wait on itself, so it is rejected
                // instead.
                if (Task.CurrentId == currentTask.Id)
                {
                    // If the same task is tried to be run again it would inevitably cause a deadlock since awaiting the task would be never complete.
                    _logger.Error("Attempting to wait for the task ending from within the task execution. This would inevitably cause a deadlock");
                    throw new InvalidOperationException(UtilitiesLocalization.InvalidRecursiveBlockingWaitAttempted);
                }

                currentTask.Wait(cancellationToken);
                return currentTask.Result;
            }
            catch (AggregateException e)
            {
                // Callers see the function's own exception rather than the AggregateException the
                // task wraps it in.
                if (e.InnerException != null)
                {
                    throw e.InnerException;
                }

                throw;
            }
        }
    }
}
