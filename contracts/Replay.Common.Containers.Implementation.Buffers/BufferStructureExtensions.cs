/*
 * Marshals a struct to or from the bytes at the start of a buffer's window. CheckSize runs first,
 * so a window shorter than the struct's marshalled size throws before anything is pinned. The
 * array is pinned so its address stays fixed, the address is moved on by StartingOffset, and the
 * handle is freed in finally even when marshalling fails.
 */
using System;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Reads and writes a native structure (its marshalled layout) at the start of a byte buffer.
    /// </summary>
    public static class BufferStructureExtensions
    {
        public static T ReadStructure<T>(this IBuffer<byte> buffer) where T : struct
        {
            CheckSize<T>(buffer);
            var pinned = GCHandle.Alloc(buffer.Block, GCHandleType.Pinned);
            try
            {
                // The pointer is moved to the window's start, so a buffer over part of an array
                // reads its own bytes rather than the array's first ones.
                return (T)Marshal.PtrToStructure(pinned.AddrOfPinnedObject() + (int)buffer.StartingOffset, typeof(T));
            }
            finally
            {
                pinned.Free();
            }
        }

        public static void WriteStructure<T>(this IBuffer<byte> buffer, ref T structure) where T : struct
        {
            CheckSize<T>(buffer);
            var pinned = GCHandle.Alloc(buffer.Block, GCHandleType.Pinned);
            try
            {
                // With the last argument false, the bytes already in place are not treated as an
                // old structure to be freed; they are simply overwritten.
                Marshal.StructureToPtr(structure, pinned.AddrOfPinnedObject() + (int)buffer.StartingOffset, false);
            }
            finally
            {
                pinned.Free();
            }
        }

        private static void CheckSize<T>(IBuffer<byte> buffer)
        {
            if (Marshal.SizeOf(typeof(T)) > buffer.Length)
            {
                throw new ArgumentException("The buffer is smaller than the structure.", nameof(buffer));
            }
        }
    }
}
