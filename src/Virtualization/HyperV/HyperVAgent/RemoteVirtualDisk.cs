/*
 * Represents a virtual disk whose every operation is forwarded to a remote disk management
 * service, with the disk addressed by its id as a string. The constructor fetches the sector size,
 * capacity and base file name once and keeps them. Snapshot state, snapshot name, metadata, reads,
 * writes, batches and CHS translation are requested from the service on each call. Sector offsets
 * and counts are sent as invariant-culture strings, and data moves as octet-stream bodies. Once
 * Dispose has closed the remote disk, the public methods and the two live properties throw
 * ObjectDisposedException.
 */
namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using Replay.Common.Client;
    using Replay.Common.Contracts.Virtualization;
    using Microsoft.Http;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Implementation.Virtualization.Vhd;
    using System.IO;
    using Replay.Logging;
    
    internal sealed class RemoteVirtualDisk : IVhdVirtualDisk
    {
        /// <summary>
        /// Shared by all instances and used only by ExecuteSafe to log failures while closing.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// The key sent with every service call. It is set once here, so assigning Id later does
        /// not change which remote disk is addressed.
        /// </summary>
        private readonly string _id;
        private readonly ICommonClient _generatedClient;

        /// <summary>
        /// Set by Dispose and checked by ThrowIfDisposed.
        /// </summary>
        private bool _disposed;

        public RemoteVirtualDisk(Guid id, ICommonClient generatedClient)
        {
            Id  = id;
            _id = id.ToString();
            _generatedClient = generatedClient;

            // These are three remote calls, and an exception from any of them propagates out of
            // the constructor. The values are never refreshed afterwards.
            SectorSize = _generatedClient.VirtualDiskManagement.SectorSize(_id);
            TotalSectorCapacity = _generatedClient.VirtualDiskManagement.TotalSectorCapacity(_id);
            BaseFileName = _generatedClient.VirtualDiskManagement.BaseFileName(_id);
        }

        public Guid Id { get; set; }

        /// <summary>
        /// Not cached, so each read is a round trip to the service.
        /// </summary>
        public bool HasSnapshot
        {
            get
            {
                ThrowIfDisposed();
                return _generatedClient.VirtualDiskManagement.HasSnapshot(_id);
            }
        }

        public ulong SectorSize { get; private set; }

        public ulong TotalSectorCapacity { get; private set; }

        public string BaseFileName { get; private set; }

        public string SnapshotFileName
        {
            get
            {
                ThrowIfDisposed();
                return _generatedClient.VirtualDiskManagement.SnapshotFileName(_id);
            }
        }

        public void TakeSnapshot(Func<object, int, bool> progressCallback, object progressCallbackData)
        {
            ThrowIfDisposed();
            _generatedClient.VirtualDiskManagement.TakeSnapshot(_id);
        }

        public void Delete(VirtualDiskTarget target)
        {
            ThrowIfDisposed();
            // The target is sent as its enum member name.
            _generatedClient.VirtualDiskManagement.Delete(_id, target.ToString());
        }

        public string ReadCustomMetadata(VirtualDiskTarget target, string key, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.VirtualDiskAndParent)
        {
            ThrowIfDisposed();
            // Bundles the disk id, target, key and lookup location into one request object.
            // Location defaults to the disk and its parent.
            var descriptor = new CustomMetadataDescriptor
            {
                VirtualDiskId = _id,
                Target = target,
                Key = key,
                MetadataLocation = metadataLocation
            };

            return _generatedClient.VirtualDiskManagement.ReadCustomMetadata(descriptor);
        }

        public void WriteCustomMetadata(VirtualDiskTarget target, string key, string value, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.VirtualDiskAndParent)
        {
            ThrowIfDisposed();
            var descriptor = new CustomMetadataDescriptor
            {
                VirtualDiskId = _id,
                Target = target,
                Key = key,
                MetadataLocation = metadataLocation
            };

            // The value travels beside the descriptor, not inside it.
            _generatedClient.VirtualDiskManagement.WriteCustomMetadata(value, descriptor);
        }

        public void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            ThrowIfDisposed();
            using (var stream = _generatedClient.VirtualDiskManagement.Read(_id, target.ToString(), sectorOffset.ToString(CultureInfo.InvariantCulture), sectorLength.ToString(CultureInfo.InvariantCulture)))
            {
                // The byte count is sectors times bytes per sector, cast to int; for example 8
                // sectors of 512 bytes gives 4096. The buffer is filled from its starting offset,
                // as Write sends it.
                var residual = (int)(sectorLength * bytesPerSector);
                int bytesRead;
                int offset = (int)buffer.StartingOffset;

                // A stream read may return fewer bytes than requested, so it repeats until all
                // bytes arrive or the stream ends. For example, if 1460 of 4096 bytes arrive, the
                // next read asks for 2636 bytes at offset plus 1460. If the stream ends early, the
                // rest of the buffer is left unchanged and no error is raised.
                do
                {
                    bytesRead = stream.Read(buffer.Block, offset, residual);
                    residual -= bytesRead;
                    offset += bytesRead;
                }
                while (bytesRead > 0 && residual > 0);
            }
        }

        public void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            ThrowIfDisposed();
            // Wraps the buffer's slice without copying it, so sectorLength times bytesPerSector
            // bytes from StartingOffset, e.g. 8 × 512 = 4096, are sent. The content factory
            // returns this same stream.
            using (var stream = new MemoryStream(buffer.Block, (int)buffer.StartingOffset, (int)(sectorLength * bytesPerSector)))
            using (HttpContent content = HttpContent.Create(() => stream, "application/octet-stream"))
            {
                // Both the content and the stream are disposed only after this call returns.
                _generatedClient.VirtualDiskManagement.Write(_id, target.ToString(), sectorOffset.ToString(CultureInfo.InvariantCulture), sectorLength.ToString(CultureInfo.InvariantCulture), content);
            }
        }

        public void WriteStream(VirtualDiskTarget target, MemoryStream stream)
        {
            ThrowIfDisposed();
            // ToArray copies the whole stream contents regardless of its current position.
            using (HttpContent content = HttpContent.Create(stream.ToArray(), "application/octet-stream"))
            {
                _generatedClient.VirtualDiskManagement.WriteStream(_id, target.ToString(), content);
            }
        }

        public void BeginBatch(VirtualDiskTarget target)
        {
            ThrowIfDisposed();
            _generatedClient.VirtualDiskManagement.BeginBatch(_id, target.ToString());
        }

        /// <summary>
        /// Takes no target; only the disk id is sent.
        /// </summary>
        public void EndBatch()
        {
            ThrowIfDisposed();
            _generatedClient.VirtualDiskManagement.EndBatch(_id);
        }

        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset)
        {
            ThrowIfDisposed();
            string response = _generatedClient.VirtualDiskManagement.TranslateSectorOffsetToChsTuple(_id, sectorOffset.ToString(CultureInfo.InvariantCulture));
            // A response such as "(12, 3, 45)" is trimmed to "12, 3, 45" and split into "12", "3"
            // and "45", each parsed as a ushort. Any other shape causes a parse or index
            // exception.
            var parts = response.Trim('(', ')').Split(new[] { ", " }, StringSplitOptions.None);

            return new Tuple<ushort, ushort, ushort>(
                ushort.Parse(parts[0], CultureInfo.InvariantCulture),
                ushort.Parse(parts[1], CultureInfo.InvariantCulture),
                ushort.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Calling it repeatedly is harmless. The flag is set even when Close fails, because that
        /// failure is only logged, so later calls still throw.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                ExecuteSafe(() => _generatedClient.VirtualDiskManagement.Close(_id));
                _disposed = true;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Remote VHD has been already disposed.");
            }
        }

        /// <summary>
        /// Catches every exception and logs it with the base file name and id, so disposal never
        /// throws from the remote close.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Used in ensure that nothing prevents from releasing all used resources.")]
        private void ExecuteSafe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "An exception has been thrown while executing action with remote virtual disk '{0}' (id '{1}')", BaseFileName, _id);
            }
        }
    }
}
