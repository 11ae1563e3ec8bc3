namespace Replay.Common.Implementation.Storage
{
    #region

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;

    using Logging;

    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Storage.Win32Api;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Contracts.Win32Api.NativeTypes;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.Containers.Implementation.Collections;

    #endregion

    [SuppressMessage(
        "Microsoft.Usage", 
        "CA2213:DisposableFieldsShouldBeDisposed", 
        Justification = "It's created lazily and diposed by a call to dispose that is mentioned explicitly.")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Since this dude is sealed")]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "We dispose _reader in the CloseForReading method")]
    public sealed class Volume : IVolume
    {
        #region Static Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Lazy<IBitmap> _badClusters;
        private readonly Lazy<INativeIOReader> _reader;

        private readonly NtfsVolumeDataBuffer _ntfsData;

        private readonly IWin32 _win32;
        private readonly string _volumeName;

        private bool _closedForReading;

        #endregion

        #region Constructors and Destructors

        public Volume(IWin32 win32, string volumeName)
        {
            _win32 = win32;
            _volumeName = volumeName;
            _reader = new Lazy<INativeIOReader>(this.GetReader);
            this._ntfsData = this.WithVolumeReader(reader => win32.GetNtfsVolumeData(reader.FileHandle));
            this._badClusters = new Lazy<IBitmap>(
                () =>
                    {
                        var bitmap = new SparseBitmap(ulong.MaxValue);
                        foreach (ClusterExtent extent in this.Reader.GetBadClusters())
                        {
                            bitmap.SetRange(extent.ClusterOffset, extent.ClusterLength, true);
                        }

                        return bitmap;
                    });
            _closedForReading = false;
        }

        #endregion

        #region Public Properties

        public bool IsShadowCopyVolume
        {
            get
            {
                return _volumeName.Contains("VolumeShadowCopy");
            }
        }
        public IBitmap BadClusters
        {
            get
            {
                return this._badClusters.Value;
            }
        }

        public ulong BytesPerCluster
        {
            get
            {
                return this._ntfsData.BytesPerCluster;
            }
        }

        public ulong TotalClusters
        {
            get
            {
                return (ulong)this._ntfsData.TotalClusters;
            }
        }

        public ulong PartitionSize
        {
            get 
            {
                return this.WithVolumeReader(reader => this._win32.GetPartitionSize(reader.FileHandle));
            }
        }

        public INativeIOReader Reader
        {
            get
            {
                if (_closedForReading)
                {
                    throw new InvalidOperationException("This volume instance was closed for IO operations. New instance should be created");
                }
                return this._reader.Value;
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region Public Methods and Operators

        public IBitmap GetAllocatedClusters()
        {
            return this.WithVolumeReader(reader => this._win32.GetVolumeBitmap(reader.FileHandle));
        }

        public bool ContainsBadClusters(ulong offset, ulong length)
        {
            ulong firstCluster = offset / this.BytesPerCluster;
            ulong lastCluster = (offset + length - 1) / this.BytesPerCluster;

            return this.BadClusters.GetAt(firstCluster) || this.BadClusters.GetNextSetBit(firstCluster) <= lastCluster;
        }

        public Task<NativeIOOp> StartRead(IBuffer<byte> buffer, uint offsetInBuffer, ulong readOffset, ulong length, object state)
        {
            if (_closedForReading)
            {
                throw new InvalidOperationException("This volume instance was closed for IO operations. New instance should be created");
            }
            
            // Get any bad clusters intersected with the range
            if (!this.ContainsBadClusters(readOffset, length))
            {
                return this.Reader.StartRead(buffer, offsetInBuffer, readOffset, length, state);
            }

            ulong firstCluster = readOffset / this.BytesPerCluster;
            ulong lastCluster = (readOffset + length - 1) / this.BytesPerCluster;

            // Read from each cluster (not the most optimized solution, yet it's rare to happen)
            using(var tempBuffer = new AdHocBuffer<byte>(new byte[(lastCluster - firstCluster + 1) * this.BytesPerCluster]))
            {
                for (ulong cluster = firstCluster; cluster <= lastCluster; cluster++)
                {
                    if (!this.BadClusters.GetAt(cluster))
                    {
                        this.Reader.StartRead(tempBuffer, (uint)((cluster - firstCluster) * this.BytesPerCluster), cluster * this.BytesPerCluster, this.BytesPerCluster, null).Wait();
                    }
                }

                tempBuffer.CopyTo((uint)length, (uint)(readOffset % this.BytesPerCluster), buffer, offsetInBuffer);
            }

            TaskCompletionSource<NativeIOOp> operation = new TaskCompletionSource<NativeIOOp>(state);
            
            operation.SetResult(new NativeIOOp
            {
                Buffer = buffer,
                Length = length,
                Offset = readOffset
            });

            return operation.Task;
        }
        #endregion
        public void CloseForReading()
        {
            if(_reader.IsValueCreated)
            {
                _reader.Value.Dispose();
            }
            _closedForReading = true;
        }

        public bool IsClosedForReading()
        {
            return _closedForReading;
        }

        public void Dispose()
        {
            if (_reader.IsValueCreated)
            {
                _reader.Value.Dispose();
            }
        }

        private T WithVolumeReader<T>(Func<INativeIOReader, T> func)
        {
            if (this._reader.IsValueCreated)
            {
                if (_closedForReading)
                {
                    throw new InvalidOperationException("This volume instance was closed for IO operations. New instance should be created");
                }
                return func(this._reader.Value);
            }

            // no reader created - create one just for the func
            using (var reader = this.GetReader())
            {
                return func(reader);
            }
        }

        private INativeIOReader GetReader()
        {
            _logger.Trace("Opening volume {0}", this._volumeName);
            var reader = this._win32.OpenFileForRead(this._volumeName, true);
            this._win32.AllowExtendedVolumeIO(reader.FileHandle);
            return reader;
        }
    }
}
