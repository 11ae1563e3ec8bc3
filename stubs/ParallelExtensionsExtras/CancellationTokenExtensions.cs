// Stands in for CancellationTokenExtensions of Microsoft's ParallelExtensionsExtras (samples for
// .NET 4), which no registry serves.
namespace System.Threading
{
    public static class CancellationTokenExtensions
    {
        /// <summary>
        /// A new source that is cancelled when the token is, and can also be cancelled on its own.
        /// </summary>
        public static CancellationTokenSource CreateLinkedSource(this CancellationToken token)
        {
            return CancellationTokenSource.CreateLinkedTokenSource(token, new CancellationToken());
        }
    }
}
