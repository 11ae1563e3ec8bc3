using System.Collections.Generic;
using System.Reflection;
using DiscUtils.Streams;
using DiscUtils.Vhd;

namespace Replay.Common.Implementation.Virtualization.Vhd
{
    /// <summary>
    /// The merger asks a differencing layer for the extents it holds itself, without its parent's.
    /// DiscUtils.Vhd (LTRData.DiscUtils.Vhd 1.0.54) computes them in DynamicStream.LayerExtents but
    /// keeps that method private, so this calls it.
    /// </summary>
    internal static class DynamicStreamExtensions
    {
        private static readonly MethodInfo LayerExtentsMethod = typeof(DynamicStream).GetMethod("LayerExtents", BindingFlags.Instance | BindingFlags.NonPublic);

        public static IEnumerable<StreamExtent> LayerExtents(this DynamicStream stream, long start, long count)
        {
            return (IEnumerable<StreamExtent>)LayerExtentsMethod.Invoke(stream, new object[] { start, count });
        }
    }
}
