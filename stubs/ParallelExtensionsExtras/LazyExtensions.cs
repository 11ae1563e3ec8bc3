// Stands in for LazyExtensions.Force of Microsoft's ParallelExtensionsExtras (samples for .NET 4),
// which no registry serves.
namespace System
{
    public static class LazyExtensions
    {
        /// <summary>
        /// Makes the lazy compute its value now (or rethrow the failure it keeps); returns the lazy.
        /// </summary>
        public static Lazy<T> Force<T>(this Lazy<T> lazy)
        {
            var ignored = lazy.Value;
            return lazy;
        }
    }
}
