/*
 * Implements IHashAlgorithms with managed MD5, SHA-256 and Crc32 classes working on unmanaged
 * memory. Each calculation copies length bytes from the buffer pointer into a managed array and
 * hashes it with a fresh algorithm object. It then copies the first hashLength bytes of the digest
 * to the result pointer. Hash lengths are computed once from the algorithm's HashSize and cached
 * in static fields shared by all instances.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Replay.Common.Implementation.Hash;

namespace Replay.Common.Implementation.HashAlgorithms {
	public class HashAlgorithmsNet : IHashAlgorithms {
		private static uint _md5HashSize = 0;
		private static uint _sha256HashSize = 0;
		private static uint _shaCrc32HashSize = 0;

		public uint MD5HashLength {
			get {
				// A value of 0 marks a length not yet computed; MD5 gives 128 / 8 = 16 bytes.
				if (_md5HashSize == 0) {
					using (var md5 = MD5.Create()) {
						_md5HashSize = (uint)md5.HashSize / 8;
					}
				}
				return _md5HashSize;
			}
		}

		public uint SHA256HashLength {
			get {
				if (_sha256HashSize == 0) {
					using (var sha = SHA256.Create()) {
						_sha256HashSize = (uint)sha.HashSize / 8;
					}
				}
				return _sha256HashSize;
			}
		}

		public uint CRC32HashLength {
			get {
				if (_shaCrc32HashSize == 0) {
					using (var crc32 = new Crc32()) {
						_shaCrc32HashSize = (uint)crc32.HashSize / 8;
					}
				}
				return _shaCrc32HashSize;
			}
		}

		public void CalculateMD5Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			using (var md5 = MD5.Create()) {
				MakeHash(md5, buffer, length, result, hashLength);
			}
		}

		public void CalculateSHA256Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			using (var sha = SHA256.Create()) {
				MakeHash(sha, buffer, length, result, hashLength);
			}
		}

		public void CalculateCRC32Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			using (var crc32 = new Crc32()) {
				var managedBuffer = new byte[length];
				System.Runtime.InteropServices.Marshal.Copy(buffer, managedBuffer, 0, (int)length);
				byte[] resultBuffer = crc32.ComputeHash(managedBuffer);
				// Unlike the MD5 and SHA-256 digests, the CRC-32 digest is written in reverse byte
				// order: bytes {a, b, c, d} reach result as {d, c, b, a}.
				Array.Reverse(resultBuffer, 0, resultBuffer.Length);
				System.Runtime.InteropServices.Marshal.Copy(resultBuffer, 0, result, (int)hashLength);
			}
		}

		private static void MakeHash(
			HashAlgorithm hashAlgorithm,
			IntPtr buffer,
			uint length,
			IntPtr result,
			uint hashLength
			) {
			var managedBuffer = new byte[length];
			System.Runtime.InteropServices.Marshal.Copy(buffer, managedBuffer, 0, (int)length);
			managedBuffer = hashAlgorithm.ComputeHash(managedBuffer);
			System.Runtime.InteropServices.Marshal.Copy(managedBuffer, 0, result, (int)hashLength);
		}
	}
}
