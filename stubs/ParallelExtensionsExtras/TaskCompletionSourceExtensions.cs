// Stands in for TaskCompletionSourceExtensions.TrySetFromTask of Microsoft's ParallelExtensionsExtras
// (samples for .NET 4), which no registry serves.
namespace System.Threading.Tasks
{
    public static class TaskCompletionSourceExtensions
    {
        /// <summary>
        /// Completes resultSetter as the completed task ended: with its result (or the default of
        /// TResult when it has none of that type), its exceptions, or as canceled. False when
        /// resultSetter was already completed; a task still running throws.
        /// </summary>
        public static bool TrySetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task task)
        {
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    return resultSetter.TrySetResult(task is Task<TResult> typed ? typed.Result : default(TResult));
                case TaskStatus.Faulted:
                    return resultSetter.TrySetException(task.Exception.InnerExceptions);
                case TaskStatus.Canceled:
                    return resultSetter.TrySetCanceled();
                default:
                    throw new InvalidOperationException("The task was not completed.");
            }
        }
    }
}
