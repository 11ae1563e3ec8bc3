/*
 * Computes CRC-32 through the HashAlgorithm pipeline: a 256-entry table built once per process
 * lets HashCore fold in one byte per step, and the running value in _hash carries across calls
 * until HashFinal inverts it.
 */
using System.Security.Cryptography;

namespace Replay.Common.Implementation.Hash {
    /// <summary>
    /// CRC-32 (IEEE 802.3): the polynomial 0x04C11DB7 processed least significant bit first
    /// (reflected 0xEDB88320), initial value and final XOR 0xFFFFFFFF. The result is returned as
    /// four bytes, high byte first.
    /// </summary>
    public class Crc32 : HashAlgorithm {
        const uint Polynomial = 0xEDB88320;
        static readonly uint[] Table = CreateTable();
        uint _hash;

        public Crc32() {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize() {
            _hash = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize) {
            uint crc = _hash;
            for (int i = ibStart; i < ibStart + cbSize; ++i) {
                // Each step shifts out the low byte and XORs in the table entry picked by that
                // byte combined with the next input byte.
                crc = (crc >> 8) ^ Table[(byte)(crc ^ array[i])];
            }
            _hash = crc;
        }

        protected override byte[] HashFinal() {
            uint crc = ~_hash;
            var retHash = new[] {
                (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc
            };
            // For the ASCII input 123456789 this returns the bytes CB F4 39 26.
            HashValue = retHash;
            return retHash;
        }

        static uint[] CreateTable() {
            var table = new uint[256];
            for (uint i = 0; i < table.Length; ++i) {
                uint value = i;
                for (int j = 0; j < 8; ++j) {
                    // Eight reflected shift steps per index give the remainder for that single
                    // byte.
                    value = (value & 1) != 0 ? (value >> 1) ^ Polynomial : value >> 1;
                }
                table[i] = value;
            }
            return table;
        }
    }
}
