/*
 * Wraps a VDS volume, passing property reads and volume operations straight through to it and
 * wrapping its plexes once, in the constructor. Shrink and Format start the library's asynchronous
 * operations and block the calling thread until their wait handles signal. Dispose releases the
 * plex wrappers before the volume itself. After that, no member that reads the volume may be
 * called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Microsoft.Storage.Vds;

#nullable enable

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using Volume = Microsoft.Storage.Vds.Volume;

    internal class VdsVolume : IVdsVolume
    {
        /// <summary>
        /// Null after Dispose.
        /// </summary>
        private Volume? _volume;
        private readonly List<IVdsVolumePlex> _plexes = new List<IVdsVolumePlex>();

        /// <summary>
        /// Any exception from a plex wrapper leaves this constructor, because plexes are not
        /// skipped the way VdsPack skips disks and volumes.
        /// </summary>
        public VdsVolume(Volume volume)
        {
            _volume = volume;

            BuildVolumePlexList();
        }

        ~VdsVolume()
        {
            Dispose(false);
        }

        public Guid Id
        {
            get { return _volume!.Id; }
        }

        public bool IsMounted
        {
            get { return _volume!.IsMounted; }
        }

        public string Label
        {
            get { return _volume!.Label; }
        }

        public string DeviceName
        {
            get { return _volume!.Name; }
        }

        public char DriveLetter
        {
            get { return _volume!.DriveLetter; }
            // Writes go to VDS at once; nothing is cached in this wrapper.
            set { _volume!.DriveLetter = value; }
        }

        public ulong AllocationUnitSize
        {
            get { return _volume!.AllocationUnitSize; }
        }

        public ulong AvailableAllocationUnits
        {
            get { return _volume!.AvailableAllocationUnits; }
        }

        public ulong TotalAllocationUnits
        {
            get { return _volume!.TotalAllocationUnits; }
        }

        public ulong TotalSpace
        {
            // Computed, not read from VDS: for example, 4096-byte units times 262144 units gives
            // 1073741824 bytes.
            get { return AllocationUnitSize * TotalAllocationUnits; }
        }

        public VolumeFlags Flags
        {
            get { return _volume!.Flags; }
        }

        public ICollection<string> AccessPaths
        {
            // Returns the library's collection as it is, not a read-only view as Plexes does.
            get { return _volume!.AccessPaths; }
        }

        public ICollection<IVdsVolumePlex> Plexes
        {
            get { return _plexes.AsReadOnly(); }
        }

        public VolumeType Type
        {
            get { return _volume!.Type; }
        }

        public FileSystemType FileSystemType
        {
            get { return _volume!.FileSystemType; }
        }

        public VolumeStatus Status
        {
            get { return _volume!.Status; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public ulong QueryMaxReclaimableBytes()
        {
            return _volume!.QueryMaxReclaimableBytes();
        }

        public void Shrink(ulong numberOfBytesToRemove)
        {
            Async? async = null;
            try
            {
                // The second argument is passed as 0. The call returns an async object straight
                // away.
                async = _volume!.Shrink(numberOfBytesToRemove, 0);
                // Blocks with no timeout until the shrink signals completion.
                async.AsyncWaitHandle.WaitOne();
            }
            finally
            {
                // The async object is disposed even when the wait throws.
                if (async != null)
                {
                    async.Dispose();
                }
            }
        }

        public void Delete(bool forceDismount)
        {
            _volume!.Delete(forceDismount);
        }

        public void AddAccessPath(string path)
        {
            _volume!.AddAccessPath(path);
        }

        public void DeleteAccessPath(string path, bool force)
        {
            _volume!.DeleteAccessPath(path, force);
        }

        public void Format(FileSystemType type, string label, uint unitAllocationSize, bool force, bool quickFormat, bool enableCompression)
        {
            // The callback and state are null, so completion is seen only through the wait handle.
            var async = _volume!.BeginFormat(type, label, unitAllocationSize, force, quickFormat, enableCompression, null, null);
            async.AsyncWaitHandle.WaitOne();
            // EndFormat is called on the same async result after the wait, which finishes the
            // call.
            _volume.EndFormat(async);
        }

        public void ClearFlags(VolumeFlags flags)
        {
            _volume!.ClearFlags(flags);
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "disposing",
             Justification = "Use Dispose pattern")]
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Plex wrappers are released before the volume they came from.
                Clear();

                if (_volume != null)
                {
                    _volume.Dispose();
                    _volume = null;
                }
            }
        }

        private void Clear()
        {
            _plexes.ForEach((IVdsVolumePlex plex) =>
                {
                    if (plex is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                });
            _plexes.Clear();
        }

        private void BuildVolumePlexList()
        {
            Clear();

            foreach (VolumePlex plex in _volume!.Plexes)
            {
                // Each plex becomes a wrapper, which in turn wraps that plex's extents.
                _plexes.Add(new VdsVolumePlex(plex));
            }
        }
    }
}
