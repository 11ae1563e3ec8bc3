/*
 * Implements IHashAlgorithms by passing every length query and hash call straight to the static
 * NativeWrapper.HashAlgorithms.HashAlgorithms methods, with no checks or buffering of its own. The
 * buffer, result and both lengths go through unchanged, so the caller owns and sizes both memory
 * blocks.
 */
using System;

namespace Replay.Common.Implementation.HashAlgorithms {
	public class HashAlgorithmsNative : IHashAlgorithms {
		public uint MD5HashLength {
			get {
				return NativeWrapper.HashAlgorithms.HashAlgorithms.GetMD5HashLength();
			}
		}

		public uint SHA256HashLength {
			get {
				return NativeWrapper.HashAlgorithms.HashAlgorithms.GetSHA256HashLength();
			}
		}

		public uint CRC32HashLength {
			get {
				return NativeWrapper.HashAlgorithms.HashAlgorithms.GetCRC32HashLength();
			}
		}

		public void CalculateMD5Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			NativeWrapper.HashAlgorithms.HashAlgorithms.CalculateMD5Hash(buffer, length, result, hashLength);
		}

		public void CalculateSHA256Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			NativeWrapper.HashAlgorithms.HashAlgorithms.CalculateSHA256Hash(buffer, length, result, hashLength);
		}

		public void CalculateCRC32Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			NativeWrapper.HashAlgorithms.HashAlgorithms.CalculateCRC32Hash(buffer, length, result, hashLength);
		}
	}
}
