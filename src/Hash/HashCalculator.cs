/*
 * Computes MD5 digests behind IHashCalculator, creating and disposing a new MD5 object on every
 * call, so no state is kept between calls. The length is 16 bytes, written as four Int32 sizes,
 * and the string form is 32 lower-case hex characters.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Replay.Common.Implementation.Hash {
    public class HashCalculator : Contracts.Hash.IHashCalculator {
        public uint HashBufferLength {
            get { return sizeof(Int32) * 4; }
        }

        public string ComputeHashStringForStream(Stream stream) {
            using(var md5 = MD5.Create()) {
                var hashStringBuilder = new StringBuilder();
                // Hashes from the stream's current position; callers who want the whole stream
                // must rewind first or use ComputeHashForStream.
                byte[] hashBytes = md5.ComputeHash(stream);
                foreach(byte b in hashBytes) {
                    hashStringBuilder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return hashStringBuilder.ToString();
            }
        }

        /// <summary>
        /// Calculates the hashsum for the whole file
        /// </summary>
        public byte[] ComputeHashForStream(Stream stream) {
            using(var md5 = MD5.Create()) {
                stream.Seek(0, SeekOrigin.Begin);
                byte[] hash = md5.ComputeHash(stream);
                return hash;
            }
        }

        public string ComputeHashForFile(string path) {
            using(FileStream fileStream = File.OpenRead(path)) {
                return ComputeHashStringForStream(fileStream);
            }
        }

        /// <summary>
        /// Calculates the hashsum for the part of the buffer starting at the offset and length byte long
        /// </summary>
        public byte[] ComputeHashForBuffer(byte[] buffer, uint offset, uint length) {
            using(var md5 = MD5.Create()) {
                // Only length bytes starting at offset are hashed; the rest of the buffer is
                // ignored.
                var hash = md5.ComputeHash(buffer, (int)offset, (int)length);
                return hash;
            }
        }
    }
}
