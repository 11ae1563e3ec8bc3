// Stands in for TaskExtrasExtensions.IgnoreExceptions of Microsoft's ParallelExtensionsExtras
// (samples for .NET 4), which no registry serves.
using System.Threading;

namespace System.Threading.Tasks
{
    public static class TaskExtrasExtensions
    {
        /// <summary>
        /// Observes the task's exception, if it fails, so it is never rethrown as unobserved;
        /// returns the task itself.
        /// </summary>
        public static Task IgnoreExceptions(this Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; }, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            return task;
        }

        public static Task<T> IgnoreExceptions<T>(this Task<T> task)
        {
            return (Task<T>)((Task)task).IgnoreExceptions();
        }
    }
}
