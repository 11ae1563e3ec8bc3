/*
 * Buffers disk write commands as a flat binary record stream, hands it to a caller-supplied flush
 * action in blocks, and can read such a stream back. Each record is three 8-byte fields (offset,
 * length, sector size) followed by ByteLength payload bytes. Write appends records, Flush passes
 * the whole buffer to the action and empties it, and ForEachWriteCommand parses records back in
 * the same order.
 */
using System;
using System.IO;
using System.Text;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Containers.Implementation.Buffers;

namespace Replay.Common.Implementation.Virtualization
{
    public sealed class DiskDataAccumulator : IDisposable
    {
        private readonly Action<MemoryStream> _flushAction;
        private readonly int _minBlockSize;
        private readonly int _sizeOfUlong = sizeof(UInt64);
        
        private MemoryStream _stream = new MemoryStream();

        public DiskDataAccumulator(Action<MemoryStream> flushAction, int minBlockSize)
        {
            _flushAction = flushAction;
            _minBlockSize = minBlockSize;
        }
        
        /// <summary>
        /// Reads records until the stream ends. Each payload buffer is disposed as soon as the
        /// action returns, so the action must not keep it.
        /// </summary>
        public static void ForEachWriteCommand(Stream stream, Action<DiskWriteCommand> action, bool leaveOpen = false)
        {
            using (var reader = new BinaryReader(stream, Encoding.Unicode, leaveOpen))
            {
                while (stream.Position < stream.Length)
                {
                    var diskWriteCommand = new DiskWriteCommand
                    {
                        ByteOffset = reader.ReadUInt64(),
                        ByteLength = reader.ReadUInt64(),
                        SectorSize = reader.ReadUInt64()
                    };

                    using (diskWriteCommand.Buffer = new AdHocBuffer<byte>(reader.ReadBytes((int)diskWriteCommand.ByteLength)))
                    {
                        action(diskWriteCommand);
                    }
                }
            }
        }

        /// <summary>
        /// The header fields are written with flushing suppressed, so a flush can only follow the
        /// payload and a record is never split across two flushed blocks. With a 20 MiB threshold
        /// and 19.5 MiB already buffered, a 1 MiB command takes the position past the limit and the
        /// whole buffer, about 20.5 MiB, is flushed at once.
        /// </summary>
        public void Write(DiskWriteCommand diskWriteCommand)
        {
            Write(BitConverter.GetBytes(diskWriteCommand.ByteOffset), 0, _sizeOfUlong, false);
            Write(BitConverter.GetBytes(diskWriteCommand.ByteLength), 0, _sizeOfUlong, false);
            Write(BitConverter.GetBytes(diskWriteCommand.SectorSize), 0, _sizeOfUlong, false);
            Write(diskWriteCommand.Buffer.Block, (int)diskWriteCommand.Buffer.StartingOffset, (int)diskWriteCommand.ByteLength);
        }
        
        public void Flush()
        {
            if (_stream == null || _stream.Length == 0)
                return;

            _flushAction(_stream);

            // The stream is emptied rather than replaced, so the same buffer is reused. After
            // Dispose the stream is null and Flush does nothing.
            _stream.SetLength(0);
        }
        
        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private void Write(byte[] buffer, int offset, int count, bool mayFlush = true)
        {
            _stream.Write(buffer, offset, count);

            if (_stream.Position > _minBlockSize && mayFlush)
                Flush();
        }

        private void Dispose(bool disposing)
        {
            if (!disposing || _stream == null)
                return;

            _stream.Dispose();
            _stream = null;
        }
    }
}
