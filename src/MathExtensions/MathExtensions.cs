using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.MathExtensions
{
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why so?")]
    public static class MathExtensions
    {
        /// <summary>
        /// Ceilings the specified number to a multiple of <paramref name="multiplier"/>
        /// </summary>
        /// <param name="number">the number to ceil</param>
        /// <param name="multiplier">the multiplier</param>
        /// <returns>the ceiling number. A multiple of <paramref name="multiplier"/></returns>
        public static ulong CeilToMultiplierOf(ulong number, uint multiplier)
        {
            // The outer modulo turns an exact multiple into a zero addition: 10 and 4 give 12, and
            // 12 and 4 stay 12. A multiplier of zero throws DivideByZeroException. A number near
            // ulong.MaxValue wraps around instead of rounding up.
            return number + ((multiplier - (number % multiplier)) % multiplier);
        }

        /// <summary>
        /// Floors the specified number to a multiple of <paramref name="multiplier"/>
        /// </summary>
        /// <param name="number">The number to floor</param>
        /// <param name="multiplier">the multiplier</param>
        /// <returns>The floor number. A multiple of <paramref name="multiplier"/></returns>
        public static ulong FloorToMultiplierOf(ulong number, uint multiplier)
        {
            // For example, 10 and 4 give 8. A multiplier of zero throws DivideByZeroException.
            return number - (number % multiplier);
        }
    }
}
