/*
 * Wraps an EC2 EBS volume as a virtual disk whose sectors are read and written through the local
 * device file named by BaseFileName, opened with the Win32 wrapper. Read and Write share one open
 * handle: each call checks the cached target and state, and closes and reopens the file when the
 * direction changes. Metadata is stored as tags on the base volume. Detach closes the handles,
 * releases any volume lock taken during a failed write and detaches the volumes through the
 * mounter. Dispose then attaches the snapshot volume, or the base volume if there is none, back to
 * the instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Virtualization.EC2Api;
using Replay.Common.Implementation.Win32Api;
using Replay.Common.NativeWrapper.LockDiskVolumes;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.EC2
{
	public sealed class EbsVirtualDisk : IEbsVirtualDisk
	{
		private IEC2Volume _baseVolume;
		private IEC2Volume _snapVolume = null;
		private INativeIOWriter _writer;
		private INativeIOReader _reader;
		/// <summary>
		/// Holds the lock taken by Write after an access-denied error; it is kept until Detach
		/// disposes it.
		/// </summary>
		private IDisposable _lockDiskVolume;
		/// <summary>
		/// _state and _target record which handle is open. _target starts at an out-of-range value,
		/// so the first Read or Write always opens the file.
		/// </summary>
		private VolumeIoState _state = VolumeIoState.Closed;
		private VirtualDiskTarget _target = (VirtualDiskTarget)(-1);

		private IEC2Instance _instance;
		private IEbsDiskMounter _mounter;
		private AmazonCredentials _credentials;
		private IWin32 _win32;

		public const int EC2SectorSize = 512;

		
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "mounter", Justification = "thing that mounts")]
		public EbsVirtualDisk(AmazonCredentials credentials, IEC2Instance instance, IEbsDiskMounter mounter, IWin32 win32, Guid id = default(Guid))
		{
			_win32 = win32;
			_mounter = mounter;
			_instance = instance;
			_credentials = credentials;
			// A default Guid means no id was given, so a fresh one is generated.
			Id = id == default(Guid) ? Guid.NewGuid() : id;
		}

		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "mounter", Justification = "thing that mounts")]
		public EbsVirtualDisk(AmazonCredentials credentials, IEC2Instance instance, IEbsDiskMounter mounter, IWin32 win32, IEC2Volume baseVolume, IEC2Volume snapVolume, Guid id = default(Guid))
		{
			_win32 = win32;
			_baseVolume = baseVolume;
			_snapVolume = snapVolume;
			_mounter = mounter;
			_instance = instance;
			_credentials = credentials;
			Id = id == default(Guid) ? Guid.NewGuid() : id;
		}

		public string DiskName
		{
			// Reads the "AAName" tag, which the factory's CreateNew sets to the disk's name;
			// Dispose compares this value with "disk0".
			get { return _baseVolume.FindTag("AAName"); }
		}

		public IEC2Volume BaseVolume
		{
			get { return _baseVolume; }
		}

		public IEC2Volume SnapshotVolume
		{
			get { return _snapVolume; }
			set { _snapVolume = value; }
		}

		public Guid Id { get; set; }

		public bool HasSnapshot
		{
			// TakeSnapshot sets the snapshot to the base volume, so this is true after it even
			// though no separate volume exists.
			get { return _snapVolume != null; }
		}

		public ulong SectorSize
		{
			get { return 512; }
		}

		public ulong TotalSectorCapacity
		{
			get { return 0; }
		}
		public INativeIOWriter Writer 
		{
			get
			{
				return _writer;
			}
			set
			{
				_writer = value;
			}
		}

		public string BaseFileName { get; set; }
		public string SnapshotFileName { get; set; }


		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public void Detach()
		{
			_logger.Debug("Disposing volume {0}", BaseVolume.VolumeId);

			// Handles are closed and the lock released first, so no open file remains on the
			// devices when they are detached.
			Close();
			_state = VolumeIoState.Closed;
			if (_lockDiskVolume != null)
			{
				_lockDiskVolume.Dispose();
				_lockDiskVolume = null;
			}

			try
			{
				// Each detach has its own try, so a failure on the base volume still lets the
				// snapshot volume be detached. Only InvalidOperationException is logged and
				// swallowed; any other exception propagates.
				_mounter.DetachDisk(_credentials, BaseVolume);
			}
			catch (InvalidOperationException e)
			{
				_logger.WarnException(e, "Error trying to detach");
			}

			try
			{
				if (HasSnapshot)
				{
					_mounter.DetachDisk(_credentials, SnapshotVolume);
				}
			}
			catch (InvalidOperationException e)
			{
				_logger.WarnException(e, "Error trying to detach");
			}
		}

		public void Dispose()
		{
			Detach();
			// The flag passed is true only for the disk tagged "disk0".
			_instance.AttachVolume((HasSnapshot) ? SnapshotVolume : BaseVolume, DiskName == "disk0");
		}

		public void TakeSnapshot(Func<object, int, bool> progressCallback, object progressCallbackData)
		{
			// generally, we don't need to make the snapshot explicitly, because it is handled by the cloud. Just store the base volume stuff as the snapshot stuff
			SnapshotVolume = BaseVolume;
			SnapshotFileName = BaseFileName;
		}

		public void Delete(VirtualDiskTarget target)
		{
			throw new NotSupportedException();
		}

		public string ReadCustomMetadata(VirtualDiskTarget target, string key, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.Auto)
		{
			// Target and location are ignored; all metadata lives in base-volume tags.
			return _baseVolume.FindTag(key);
		}

		public void WriteCustomMetadata(VirtualDiskTarget target, string key, string value, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.Auto)
		{
			_baseVolume.AddTag(key, value);
		}

		public void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
		{
			// Every read goes to the base file, whatever target is passed.
			target = VirtualDiskTarget.Base;
			if (_target != target || _state != VolumeIoState.OpenForRead)
			{
				Close();
				OpenRead(target);
			}

			// Reopens whenever no reader is held, even if the cached state already matches.
			if (_reader == null)
			{
				OpenRead(target);
			}

			// Sector numbers become byte positions: offset 8 and length 2 at 512 bytes per sector
			// read 1024 bytes starting at byte 4096. Wait blocks until the read finishes.
			_reader.StartRead(buffer, 0, sectorOffset*bytesPerSector, sectorLength*bytesPerSector).Wait();
		}

		[SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "That`s correct")]
		public void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
		{
			target = VirtualDiskTarget.Base;

			// open the file if needed, or if we are switching write targets
			if (_target != target || _state != VolumeIoState.OpenForWrite)
			{
				Close();
				OpenWrite(target);
			}

			// OpenWrite sets the state before opening, so a failed open leaves OpenForWrite with
			// no writer; this check reopens in that case.
			if (_writer == null)
			{
				OpenWrite(target);
			}

			// The name is read before the try because the catch may close and replace the writer.
			var filename = _writer.FileHandle.Name;
			try
			{
				_writer.StartWrite(buffer, 0, sectorOffset * bytesPerSector, sectorLength * bytesPerSector).Wait();
			}
			catch (AggregateException ae)
			{
				_logger.InfoException(ae, "Error trying to write on '{0}' disk", filename);
				// if the user has a lock on the file, close and lock the file
				var win32ApiFailedException = ae.InnerException as Win32ApiFailedException;
				// Any other error, including a non-Win32 inner exception, falls through to a
				// single retry with the existing writer. That retry is not caught, so its failure
				// propagates.
				if (win32ApiFailedException != null)
				{
					// Win32 error 5 is access denied. The handle is closed, the volumes on the
					// disk are locked and dismounted, and the file is reopened.
					if (win32ApiFailedException.ErrorCode == 5)
					{
						Close();

						_lockDiskVolume = LockDiskVolumes.LockAndDismountVolumesOnDisk(filename);

						// open the file again, if this fails the disk is unusable
						OpenWrite(target);
					}
					else if(win32ApiFailedException.ErrorCode == 2)
					{
						Close();
						// Error 2 is file not found. The handle is closed and the code waits ten
						// seconds before reopening.
						Thread.Sleep(10000);
						OpenWrite(target);
					}
				}

				// at this point error simply isn't trappable
				_writer.StartWrite(buffer, 0, sectorOffset*bytesPerSector, sectorLength*bytesPerSector).Wait();
			}
		}

		/// <summary>
		/// No batching is done; each Write is sent to the device at once.
		/// </summary>
		public void BeginBatch(VirtualDiskTarget target)
		{
		}

		public void EndBatch()
		{
		}

		public void WriteStream(VirtualDiskTarget target, MemoryStream stream)
		{
			// Each write command decoded from the stream is passed to Write with its own sector
			// offset, length and sector size.
			DiskDataAccumulator.ForEachWriteCommand(stream, diskWriteCommand => Write(target, diskWriteCommand.SectorOffset, diskWriteCommand.SectorLength, diskWriteCommand.SectorSize, diskWriteCommand.Buffer), true);
		}

		[SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "target", Justification = "i can't even defend this")]
		private void OpenRead(VirtualDiskTarget target)
		{
			target = VirtualDiskTarget.Base;
			// The device file is always BaseFileName; SnapshotFileName is never opened here.
			_reader = _win32.OpenFileForRead(BaseFileName, true);
			_state = VolumeIoState.OpenForRead;
			_target = target;
		}

		[SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "target", Justification = "i can't even defend this")]
		private void OpenWrite(VirtualDiskTarget target)
		{
			target = VirtualDiskTarget.Base;
			_state = VolumeIoState.OpenForWrite;
			_writer = _win32.OpenFileForWrite(BaseFileName, true);
			_target = target;
		}

		/// <summary>
		/// Disposes and clears both handles but leaves _state unchanged, so Read and Write rely on
		/// their state and null checks to reopen.
		/// </summary>
		private void Close()
		{
			if (_reader != null)
			{
				_reader.Dispose();
				_reader = null;
			}
			if (_writer != null)
			{
				_writer.Dispose();
				_writer = null;
			}
		}
	}
}
