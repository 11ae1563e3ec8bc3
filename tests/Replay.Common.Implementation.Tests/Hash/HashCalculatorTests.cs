/*
 * Runs each of the four hash calculators over the same nine ASCII bytes and compares the hex
 * output and length with fixed expected values. One theory covers the stream, file and
 * buffer-slice entry points, which must all give the same digest. A separate test feeds Crc32 in
 * two blocks to show that its running state carries across TransformBlock calls and resets for the
 * next ComputeHash.
 */
using System;
using System.IO;
using System.Text;
using Replay.Common.Contracts.Hash;
using Replay.Common.Implementation.Hash;
using Xunit;

namespace Replay.Common.Implementation.Tests.Hash
{
    public class HashCalculatorTests
    {
        static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

        /// <summary>
        /// Each row holds the calculator key, its lowercase hex digest of Check and the digest
        /// length in bytes, half the hex length (md5: 32 hex characters, 16 bytes).
        /// </summary>
        public static TheoryData<string, string, uint> Calculators => new TheoryData<string, string, uint>
        {
            { "md5", "25f9e794323b453885f5181f1b624d0b", 16 },
            { "sha256", "15e2b0d3c33891ebb0f1ef609ec419420c20e320ce94c65fbc8c3312448eb225", 32 },
            { "crc16", "bb3d", 2 },
            { "crc32", "cbf43926", 4 },
        };

        static IHashCalculator Create(string name)
        {
            switch (name)
            {
                case "md5": return new HashCalculator();
                case "sha256": return new Sha256HashCalculator();
                case "crc16": return new Crc16HashCalculator();
                default: return new Crc32HashCalculator();
            }
        }

        /// <summary>
        /// BitConverter writes dash-separated pairs; removing the dashes and lowering the case
        /// matches the expected strings.
        /// </summary>
        static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

        [Theory]
        [MemberData(nameof(Calculators))]
        public void HashesStreamFileAndBufferSlice(string name, string expected, uint length)
        {
            var calculator = Create(name);
            Assert.Equal(length, calculator.HashBufferLength);

            using (var stream = new MemoryStream(Check))
            {
                Assert.Equal(expected, calculator.ComputeHashStringForStream(stream));
                // The stream is at its end now: the byte form rewinds and hashes it all again.
                Assert.Equal(expected, Hex(calculator.ComputeHashForStream(stream)));
            }

            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Check);
                Assert.Equal(expected, calculator.ComputeHashForFile(path));
            }
            finally
            {
                File.Delete(path);
            }

            // Check sits at offset 3 with 4 spare zero bytes after it (9 + 7 = 16), so hashing
            // anything but the exact slice would give another digest.
            var padded = new byte[Check.Length + 7];
            Array.Copy(Check, 0, padded, 3, Check.Length);
            Assert.Equal(expected, Hex(calculator.ComputeHashForBuffer(padded, 3, (uint)Check.Length)));
        }

        [Fact]
        public void Crc32CarriesStateAcrossBlocks()
        {
            using (var crc = new Crc32())
            {
                // Bytes 0-3 go in here and bytes 4-8 in the final block, so the digest matches
                // only if the state survives between the calls.
                crc.TransformBlock(Check, 0, 4, null, 0);
                crc.TransformFinalBlock(Check, 4, Check.Length - 4);
                Assert.Equal("cbf43926", Hex(crc.Hash));
                Assert.Equal("00000000", Hex(crc.ComputeHash(new byte[0])));
            }
        }
    }
}
