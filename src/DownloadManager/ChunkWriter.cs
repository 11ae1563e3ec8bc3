/*
 * Keeps a partially downloaded file on disk as fixed-size chunks, recording which chunks are
 * filled so a download can resume after a restart. The file holds the payload bytes first, then
 * one state byte per chunk, then a marshalled header with a signature, chunk size, file size and
 * chunk count. One constructor creates this layout and the other reads it back from the end of an
 * existing file. Callers write data into a chunk, then call MarkChunkFull, which persists the
 * state byte. Complete strips the trailing states and header and renames the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.DownloadManager
{
	/// <summary>
	/// A very specialized implementation. 
	/// Writes chunks (sub-parts of an array) to file.
	/// </summary>
	public sealed class ChunkWriter : IDisposable
	{
		private readonly string _fileName;
		private readonly Stream _fileStream;
		private const byte EmptyChunk = 0;
		private const byte FilledChunk = 1;
		private const int DownloadFileInfoHeaderSize = 11;
		private readonly byte[] _states;

		private readonly object _fileStreamLock = new object();

		/// <summary>
		/// Sequential layout with Pack = 1 places the fields back to back, so the byte image
		/// written at the end of the file is read back with the same field offsets.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct DownloadFileInfo
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = DownloadFileInfoHeaderSize)] 
			public readonly char[] DownloadFileInfoSign;
			public readonly long ChunkSize;
			public readonly long FileSize;
			public readonly long ChunkCount;

			public DownloadFileInfo(long chunkSize, long fileSize)
			{
				// Zeroes every field first so the struct is fully assigned before ChunkSize is
				// read below.
				this = new DownloadFileInfo();
				
				DownloadFileInfoSign = _downloadFileInfoHeader;
				ChunkSize = chunkSize;
				FileSize = fileSize;

				var modulus = fileSize % ChunkSize;
				// For example, a file size of 10 with a chunk size of 4 gives 10 / 4 = 2 with
				// remainder 2, so there are 3 chunks and the last one is partial.
				ChunkCount = FileSize / ChunkSize + (modulus > 0 ? 1 : 0); // round up when residue exists
			}
		}

		private static readonly char[] _downloadFileInfoHeader = { 'A', 'p', 'p', 'R', 'e', 'c', 'o', 'v', 'e', 'r', 'y' };
		/// <summary>
		/// Header byte length as computed by marshalling; it is used both to size the file and to
		/// locate the header from the end of the file.
		/// </summary>
		private readonly int _downloadFileInfoStructureSize = Marshal.SizeOf(typeof(DownloadFileInfo));
		private DownloadFileInfo _downloadFileInfo;

		/// <summary>
		/// Create file
		/// </summary>
		public ChunkWriter(string fileName, long fileSize, long chunkSize)
		{
			if (chunkSize <= 0 
				|| fileSize <= 0
				|| string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException("Invalid parameters was passed to ChunkWriter");
			}

			_fileName = fileName;
			_downloadFileInfo = new DownloadFileInfo(chunkSize, fileSize);

			_states = new byte[_downloadFileInfo.ChunkCount];
			for (var index = 0; index < _states.Length; index++)
			{
				_states[index] = EmptyChunk; 
			}

			try
			{
				// CreateNew throws if the file already exists, so an existing download file is
				// never overwritten; FileShare.Read lets other readers open the file meanwhile.
				_fileStream = new FileStream(_fileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
				// With the sizes above, the file is 10 payload bytes plus 3 state bytes plus the
				// header.
				var requiredFileSize = fileSize + _downloadFileInfo.ChunkCount + _downloadFileInfoStructureSize;
				_fileStream.SetLength(requiredFileSize);

				// The state bytes, all empty at this point, go straight after the payload, and the
				// header follows them.
				_fileStream.Position = fileSize;
				_fileStream.Write(_states, 0, _states.Length);

				var downloadInfoBytes = StructureToByteArray(_downloadFileInfo);
				_fileStream.Write(downloadInfoBytes, 0, _downloadFileInfoStructureSize);
				_fileStream.Flush();
			}
			catch (Exception)
			{
				// Cleanup checks for a null stream, so this also works when opening the file
				// itself failed.
				Cleanup();
				throw;
			}
		}

		/// <summary>
		/// Load file (using data from designated download file info chunk)
		/// </summary>
		public ChunkWriter(string fileName)
		{
			_fileName = fileName;

			if (!File.Exists(_fileName))
			{
				throw new FileNotFoundException(@"File not found", "fileName");
			}

			_fileStream = new FileStream(_fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

			var buffer = new byte[_downloadFileInfoStructureSize];
			// The header is the last structure in the file, so it is read from the end without
			// knowing the payload size.
			_fileStream.Position = _fileStream.Length - buffer.Length;
			_fileStream.Read(buffer, 0, buffer.Length);
			_downloadFileInfo = ByteArrayToStructure<DownloadFileInfo>(buffer);

			if (_downloadFileInfo.DownloadFileInfoSign == null 
				|| !_downloadFileInfo.DownloadFileInfoSign.SequenceEqual(_downloadFileInfoHeader))
			{
				_fileStream.Dispose();
				throw new FileLoadException("Failed to verify download file info (magic numbers are missing or wrong)");
			}

			if (_downloadFileInfo.ChunkSize <= 0 
				|| _downloadFileInfo.FileSize <= 0
				|| _downloadFileInfo.ChunkCount <= 0)
			{
				_fileStream.Dispose();
				throw new FileLoadException("Wrong download file info");
			}

			_states = new byte[_downloadFileInfo.ChunkCount];

			// The state bytes sit immediately before the header.
			_fileStream.Position = _fileStream.Length - buffer.Length - _states.Length;
			var actuallyRead = _fileStream.Read(_states, 0, _states.Length);
			if (actuallyRead != _states.Length)
			{
				_fileStream.Dispose();
				throw new FileLoadException("Failed to load chunk states");
			}
		}

		~ChunkWriter()
		{
			Dispose(false);
		}
		
		public long ChunkCount
		{
			get { return _downloadFileInfo.ChunkCount; }
		}

		public long ChunkSize
		{
			get { return _downloadFileInfo.ChunkSize; }
		}

		public long FullChunkCount
		{
			get { return _states.Count(state => state == FilledChunk); }
		}

		public long FileSize
		{
			get { return _downloadFileInfo.FileSize; }
		}

		public string FilePath
		{
			get { return _fileName; }
		}

		public IEnumerable<int> EmptyChunkIds 
		{
			get
			{ 
				var result = new List<int>();
				for (var id = 0; id < _downloadFileInfo.ChunkCount; id++)
				{
					if(_states[id] == EmptyChunk)
					{
						result.Add(id);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Write chunk data as part of filestream at chunk's offset.
		/// </summary>
		/// <param name="id">chunk id -> offset in file</param>
		/// <param name="data">chunk data</param>
		/// <param name="chunkOffset">offset inside chunk</param>
		/// <param name="count">bytes to write</param>
		[SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "That`s correct")]
		public void WriteChunkData(int id, byte[] data, int chunkOffset, int count)
		{
			// The lock covers both the seek and the write, because every chunk operation moves the
			// position of the same shared stream.
			lock (_fileStreamLock)
			{
				// The chunk's start plus an offset inside it; chunkOffset lets a chunk be filled
				// in several pieces.
				var offset = GetWriteOffset(id) + chunkOffset;
				_fileStream.Seek(offset, SeekOrigin.Begin);
				_fileStream.Write(data, 0, count);
			}
		}

		/// <summary>
		/// Read chunk data as part of filestream at chunk's offset.
		/// </summary>
		/// <param name="id">chunk id -> offset in file</param>
		/// <param name="chunkOffset">offset inside chunk</param>
		/// <param name="count">bytes to read</param>
		/// <returns>Chunk's data</returns>
		public IEnumerable<byte> ReadChunkData(int id, int chunkOffset, int count)
		{
			lock (_fileStreamLock)
			{
				// Only chunks already marked full can be read back.
				if(!IsChunkFull(id))
				{
					throw new IOException("Can't read empty chunk.");
				}
				var offset = GetWriteOffset(id) + chunkOffset;
				_fileStream.Seek(offset, SeekOrigin.Begin);
				var data = new byte[count];
				_fileStream.Read(data, 0, count);
				return data;
			}
		}

		/// <summary>
		/// Marks chunk as fully loaded
		/// </summary>
		/// <param name="id">Chunk Id</param>
		public void MarkChunkFull(int id)
		{
			lock (_fileStreamLock)
			{
				_states[id] = FilledChunk;
				// This finds the state byte for this chunk: it counts back past the header and all
				// state bytes, then moves forward by id.
				_fileStream.Seek(_fileStream.Length - _downloadFileInfoStructureSize - _downloadFileInfo.ChunkCount + id, SeekOrigin.Begin);
				_fileStream.WriteByte(FilledChunk);
				// Flushing after each mark keeps the on-disk state in step with _states, so a
				// reload sees every chunk marked before the flush.
				_fileStream.Flush();
			}
		}

		public bool IsChunkFull(int id)
		{
			return _states[id] == FilledChunk;
		}

		public bool ContainsEmptyChunks()
		{
			return _states.Any(state => state == EmptyChunk);
		}

		public string Complete()
		{
			if (ContainsEmptyChunks())
			{
				throw new InvalidOperationException("Can't complete with empty chunks");
			}

			// For example, a name ending ".bin.part" gives an extension of ".part", so the
			// completed file ends in ".bin".
			var extension = Path.GetExtension(_fileName);
			var targetFileName = extension != null 
				? _fileName.Substring(0, _fileName.Length - extension.Length) 
				: _fileName;
			// Any existing file with the target name is replaced. A name without an extension is
			// completed in place.
			var rename = targetFileName != _fileName;
			if (rename)
				File.Delete(targetFileName);

			lock (_fileStreamLock)
			{
				_fileStream.Position = 0;
				var newLength = _downloadFileInfoStructureSize + _downloadFileInfo.ChunkCount;
				// Removing the state bytes and the header leaves exactly FileSize payload bytes.
				_fileStream.SetLength(_fileStream.Length - newLength);
				// The stream is closed here, before the move, because the file cannot be renamed
				// while this object still has it open.
				Dispose();
			}

			if (rename)
				File.Move(_fileName, targetFileName);

			return targetFileName;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public static byte[] StructureToByteArray<T>(T value)
		{
			var rawSize = Marshal.SizeOf<T>(value);
			var result = new byte[rawSize];
			var pointer = Marshal.AllocHGlobal(rawSize);
			Marshal.StructureToPtr(value, pointer, false);
			Marshal.Copy(pointer, result, 0, rawSize);
			Marshal.FreeHGlobal(pointer);
			return result;
		}

		public static T ByteArrayToStructure<T>(byte[] data) where T : struct
		{
			var rawSize = Marshal.SizeOf(typeof(T));
			var pointer = Marshal.AllocHGlobal(rawSize);
			Marshal.Copy(data, 0, pointer, rawSize);
			var result = (T)Marshal.PtrToStructure(pointer, typeof(T));
			Marshal.FreeHGlobal(pointer);
			return result;
		}

		private long GetWriteOffset(int chunkId)
		{
			// For example, chunk 2 with a chunk size of 4 starts at byte 8. The long ChunkSize
			// makes the product a long.
			return (chunkId * _downloadFileInfo.ChunkSize);
		}

		/// <summary>
		/// Resources are released only when disposing is true; the finalizer path does nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					Cleanup();
				}
				catch (ObjectDisposedException)
				{
					// do nothing
				}
			}
		}

		private void Cleanup()
		{
			if (_fileStream != null)
			{
				_fileStream.Flush();
				_fileStream.Dispose();
			}
		}
	}
}
