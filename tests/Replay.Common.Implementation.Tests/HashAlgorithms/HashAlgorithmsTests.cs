/*
 * Checks the static hash facade on unmanaged memory. After a factory is registered in the
 * container, each Calculate function gets a pointer to the nine ASCII bytes and a result block of
 * the stated length. The Hash helper owns both native blocks, frees them in every case and returns
 * the digest as lowercase hex.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Replay.Common.Implementation.HashAlgorithms;
using Replay.Common.Ioc;
using Xunit;
using Algorithms = Replay.Common.Implementation.HashAlgorithms.HashAlgorithms;

namespace Replay.Common.Implementation.Tests.HashAlgorithms
{
    public class HashAlgorithmsTests
    {
        delegate void Calculate(IntPtr buffer, uint length, IntPtr result, uint hashLength);

        static string Hash(Calculate calculate, byte[] data, uint hashLength)
        {
            // AllocHGlobal memory is outside the garbage collector, so the finally block below
            // must free both blocks even when the calculation throws.
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            IntPtr result = Marshal.AllocHGlobal((int)hashLength);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                // The result block is exactly hashLength bytes, matching the length each facade
                // property reports for its algorithm.
                calculate(buffer, (uint)data.Length, result, hashLength);
                var digest = new byte[hashLength];
                Marshal.Copy(result, digest, 0, digest.Length);
                return BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant();
            }
            finally
            {
                Marshal.FreeHGlobal(result);
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void HashesUnmanagedMemoryThroughTheRegisteredBackend()
        {
            // The registration has to come before the first facade member is touched below.
            Container.Current.Register<IHashAlgorithmsFactory>(() => new HashAlgorithmsFactoryNet());
            var data = Encoding.ASCII.GetBytes("123456789");
            // All calls below go through the static facade, which resolves the factory from the
            // container on first use.
            Assert.Equal(16u, Algorithms.MD5HashLength);
            Assert.Equal(32u, Algorithms.SHA256HashLength);
            Assert.Equal(4u, Algorithms.Crc32HashLength);
            Assert.Equal("25f9e794323b453885f5181f1b624d0b",
                Hash(Algorithms.CalculateMD5Hash, data, 16));
            Assert.Equal("15e2b0d3c33891ebb0f1ef609ec419420c20e320ce94c65fbc8c3312448eb225",
                Hash(Algorithms.CalculateSHA256Hash, data, 32));
            // The CRC-32 leaves the backend in memory order (low byte first): 0xCBF43926.
            Assert.Equal("2639f4cb",
                Hash(Algorithms.CalculateCrc32Hash, data, 4));
        }
    }
}
