/*
 * Computes SHA-256 digests behind IHashCalculator with one SHA256Managed instance, created in the
 * constructor and released by Dispose. HashBufferLength is derived from the algorithm's HashSize
 * in bits, and the string form is 64 lower-case hex characters.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Replay.Common.Implementation.Hash {
    public sealed class Sha256HashCalculator : Contracts.Hash.IHashCalculator, IDisposable {
        readonly SHA256Managed _sha256Managed;

        public Sha256HashCalculator() {
            _sha256Managed = new SHA256Managed();
            _sha256Managed.Initialize();
        }

        public uint HashBufferLength {
            // The cast applies before the division, so this is (uint)256 / 8, giving 32.
            get { return (uint) _sha256Managed.HashSize/8; }
        }

        public string ComputeHashStringForStream(System.IO.Stream stream) {
            var hashStringBuilder = new StringBuilder();
            // Reads from the current position, whereas ComputeHashForStream seeks to the start
            // first.
            byte[] hashBytes = _sha256Managed.ComputeHash(stream);
            foreach (byte b in hashBytes) {
                hashStringBuilder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return hashStringBuilder.ToString();
        }

        /// <summary>
        /// Calculates the hashsum for the whole file
        /// </summary>
        public byte[] ComputeHashForStream(System.IO.Stream stream) {
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] hash = _sha256Managed.ComputeHash(stream);
            return hash;
        }

        public string ComputeHashForFile(string path) {
            using (System.IO.FileStream fileStream = System.IO.File.OpenRead(path)) {
                return ComputeHashStringForStream(fileStream);
            }
        }

        /// <summary>
        /// Calculates the hashsum for the part of the buffer starting at the offset and length byte long
        /// </summary>
        public byte[] ComputeHashForBuffer(byte[] buffer, uint offset, uint length) {
            // Hashes length bytes from offset; both values pass through int casts.
            var hash = _sha256Managed.ComputeHash(buffer, (int)offset, (int)length);
            return hash;
        }

        public void Dispose() {
            _sha256Managed.Dispose();
        }
    }
}
