// Stands in for ParallelExtensionsExtras' TaskExtrasExtensions (not served on NuGet): IgnoreExceptions
// observes a task's fault so it never surfaces as an unobserved exception, and returns the task.

namespace System.Threading.Tasks
{
    public static class TaskExtrasExtensions
    {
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
