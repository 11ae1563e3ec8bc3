/*
 * Wraps a native I/O reader as a disk. Asynchronous reads pass straight through to the reader,
 * while ReadAndCopy does a blocking read of a range into a new array and writes it to a binary
 * writer. Disposing releases the reader once.
 */
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.Win32Api;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Replay.Common.Implementation.Storage
{
    public class Disk : IDisk
    {
        private INativeIOReader _reader;
        private bool _disposed;

        public Disk(INativeIOReader reader)
        {
            _reader = reader;
        }

        public Task<NativeIOOp> StartRead(
          Containers.Contracts.Buffers.IBuffer<byte> buffer,
          uint offsetInBuffer,
          ulong readOffset,
          ulong length,
          object state)
        {
            return _reader.StartRead(buffer, offsetInBuffer, readOffset, length, state);
        }

        public virtual void ReadAndCopy(ulong readOffset, ulong length, BinaryWriter destination)
        {
            // The whole requested range is held in memory at once, sized exactly to length.
            byte[] numArray = new byte[length];
            using (AdHocBuffer<byte> adHocBuffer = new AdHocBuffer<byte>(numArray))
            {
                using (Task<NativeIOOp> task = StartRead(adHocBuffer, 0U, readOffset, length, null))
                {
                    // Blocks until the read completes, so the array is filled before it is
                    // written; a faulted read throws here and nothing is written.
                    task.Wait();
                    destination.Write(numArray, 0, numArray.Length);
                    destination.Flush();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Once _disposed is set, later calls return at once, so the reader is disposed only
            // once.
            if (!disposing || _disposed)
                return;
            INativeIOReader reader = _reader;
            if (reader != null)
            {
                ((IDisposable)reader).Dispose();
                _reader = null;
            }
            _disposed = true;
        }
    }
}
