/*
 * Computes a 16-bit CRC as a .NET HashAlgorithm and exposes it through the IHashCalculator
 * interface. Crc16 builds a 256-entry lookup table for the reflected polynomial 0xA001 and folds
 * each input byte into a running value that starts at 0. It returns that value as two big-endian
 * bytes. Crc16HashCalculator keeps one Crc16 and turns its result into lower-case hex or raw
 * bytes.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Replay.Common.Implementation.Hash {
    public class Crc16 : HashAlgorithm {
        const ushort Polynomial = 0xA001;
        readonly ushort[] _table = new ushort[256];
        ushort _hash;

        public Crc16() {
            Initialize();
        }

        /// <summary>
        /// Resets the running value to 0 and rebuilds the table, whose entries come out the same on
        /// every call. Entry i is the CRC of the single byte i, worked out bit by bit; for example,
        /// table[1] ends as 0xC0C1.
        /// </summary>
        public override void Initialize() {
            _hash = 0;
            for (int i = 0; i < _table.Length; ++i) {
                int polynomialValue = 0;
                int crcValue = i;
                for (byte j = 0; j < 8; ++j) {
                    if (((polynomialValue ^ crcValue) & 0x0001) != 0)
                        polynomialValue = (polynomialValue >> 1) ^ Polynomial;
                    else
                        polynomialValue >>= 1;
                    crcValue >>= 1;
                }
                _table[i] = (ushort)polynomialValue;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "1#", Justification = "It is ok")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "2#", Justification = "It is ok")]
        protected override void HashCore(byte[] array, int start, int length) {
            ushort crc = _hash;
            for (int i = start; i < start + length; ++i) {
                byte b = array[i];
                // The cast keeps only the low byte of crc XOR the input byte. Starting from 0, the
                // byte 0x01 gives index 1, and crc becomes 0 ^ table[1] = 0xC0C1.
                byte index = (byte)(crc ^ b);
                crc = (ushort)((crc >> 8) ^ _table[index]);
            }
            _hash = crc;
        }

        protected override byte[] HashFinal() {
            // Most significant byte first, so 0xC0C1 yields {0xC0, 0xC1} and the hex text c0c1.
            byte[] retHash = UInt16ToBigEndianBytes(_hash);
            this.HashValue = retHash;
            return retHash;
        }

        static byte[] UInt16ToBigEndianBytes(ushort x) {
            return new[] {
                (byte)((x >> 8) & 0xff), (byte)(x & 0xff)
            };
        }
    }

    public sealed class Crc16HashCalculator : Contracts.Hash.IHashCalculator, IDisposable {
        readonly Crc16 _crc16;

        public Crc16HashCalculator() {
            _crc16 = new Crc16();
        }

        /// <summary>
        /// Two bytes, matching the length HashFinal returns.
        /// </summary>
        public uint HashBufferLength {
            get { return sizeof(UInt16); }
        }

        public string ComputeHashStringForStream(System.IO.Stream stream) {
            var hashStringBuilder = new StringBuilder();
            // Hashes from the stream's current position, unlike ComputeHashForStream, which
            // rewinds first.
            byte[] hashBytes = _crc16.ComputeHash(stream);
            foreach(byte b in hashBytes) {
                hashStringBuilder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return hashStringBuilder.ToString();
        }

        /// <summary>
        ///     Calculates the hashsum for the whole file
        /// </summary>
        public byte[] ComputeHashForStream(System.IO.Stream stream) {
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] hash = _crc16.ComputeHash(stream);
            return hash;
        }

        public string ComputeHashForFile(string path) {
            using(System.IO.FileStream fileStream = System.IO.File.OpenRead(path)) {
                return ComputeHashStringForStream(fileStream);
            }
        }

        /// <summary>
        ///     Calculates the hashsum for the part of the buffer starting at the offset and length byte long
        /// </summary>
        public byte[] ComputeHashForBuffer(byte[] buffer, uint offset, uint length) {
            var hash = _crc16.ComputeHash(buffer, (int)offset, (int)length);
            return hash;
        }

        public void Dispose() {
            _crc16.Dispose();
        }
    }
}
