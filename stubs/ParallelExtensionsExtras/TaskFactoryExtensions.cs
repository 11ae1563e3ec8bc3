// Stands in for TaskFactoryExtensions of Microsoft's ParallelExtensionsExtras (samples for .NET 4),
// which no registry serves.
namespace System.Threading.Tasks
{
    public static class TaskFactoryExtensions
    {
        /// <summary>
        /// A task of the function, not started, with the factory's cancellation token and
        /// creation options.
        /// </summary>
        public static Task<TResult> Create<TResult>(this TaskFactory factory, Func<TResult> function)
        {
            return new Task<TResult>(function, factory.CancellationToken, factory.CreationOptions);
        }
    }
}
