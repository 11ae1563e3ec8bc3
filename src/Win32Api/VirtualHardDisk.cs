/*
 * Wraps a virtual disk handle from the Windows VHD API. Static Create and Open overloads call the
 * native functions and pass the returned handle to a private constructor. Instance methods attach,
 * detach, query information and edit custom metadata through that handle. Each native call returns
 * a Win32 code, and ThrowIfError turns any code other than success into a Win32Exception. The
 * Version2 overloads refuse to run below OS version 6.2. TakeOfflineWritable opens the disk's
 * physical path as a device and sets its attributes with an IOCTL.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Win32Api.NativeTypes;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Win32Api
{
	public sealed class VirtualHardDisk : IVirtualHardDisk
	{
		/// <summary>
		/// Owned by this instance and released in Dispose; ThrowIfDisposed inspects it before the
		/// attach, detach and query calls.
		/// </summary>
		private readonly SaferFileHandle _virtualDiskHandle;

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private static readonly Guid _microsoftVendorId =
			new Guid("EC984AEC-A0F9-47e9-901F-71415A66345B");

		private VirtualHardDisk(SaferFileHandle virtualDiskHandle)
		{
			_virtualDiskHandle = virtualDiskHandle;
		}

		/// <summary>
		/// Reached only when Dispose was never called; it logs, breaks into the debugger, then
		/// releases the handle through the normal Dispose path.
		/// </summary>
		~VirtualHardDisk()
		{
			_logger.Error("Virtual Hard Disk handle was not closed and it got finalized.");
			DebuggerUtils.Break();

			Dispose();
		}

		public static Guid MicrosoftVendorId => _microsoftVendorId;

		public ISaferFileHandle VirtualDiskHandle => _virtualDiskHandle;

		public static IVirtualHardDisk Create(
			VirtualStorageType storageType,
			string path,
			VirtualDiskAccessMasks mask,
			CreateVirtualDiskFlags flags,
			CreateVirtualDiskParametersVersion1 parameters)
		{
			SaferFileHandle virtualDiskHandle;
			// Only a success code reaches the constructor; any other code throws a Win32Exception
			// before the handle is wrapped.
			uint error = VhdNativeMethods.CreateVirtualDisk(
				ref storageType,
				path,
				mask,
				IntPtr.Zero,
				flags,
				0,
				ref parameters,
				IntPtr.Zero,
				out virtualDiskHandle);

			ThrowIfError(error);
			return new VirtualHardDisk(virtualDiskHandle);
		}

		public static IVirtualHardDisk Create(
			VirtualStorageType storageType,
			string path,
			VirtualDiskAccessMasks mask,
			CreateVirtualDiskFlags flags,
			CreateVirtualDiskParametersVersion2 parameters)
		{
			// The OS version check runs before any native call, so version 2 parameters never
			// reach CreateVirtualDisk on older systems.
			ThrowIfBelowWindows8();

			SaferFileHandle virtualDiskHandle;
			uint error = VhdNativeMethods.CreateVirtualDisk(
				ref storageType,
				path,
				mask,
				IntPtr.Zero,
				flags,
				0,
				ref parameters,
				IntPtr.Zero,
				out virtualDiskHandle);

			ThrowIfError(error);

			return new VirtualHardDisk(virtualDiskHandle);
		}

		public static IVirtualHardDisk Open(
			string path,
			VirtualDiskAccessMasks accessMask,
			OpenVirtualDiskFlags flags,
			OpenVirtualDiskParametersVersion1 parameters)
		{
			_logger.Debug("Open disk {0}", path);
			VirtualStorageType storageType = new VirtualStorageType();
			SaferFileHandle virtualDiskHandle;
			uint error = VhdNativeMethods.OpenVirtualDisk(ref storageType,
				path,
				accessMask,
				flags,
				ref parameters,
				out virtualDiskHandle);

			ThrowIfError(error);
			return new VirtualHardDisk(virtualDiskHandle);
		}

		public static IVirtualHardDisk Open(
			string path,
			VirtualDiskAccessMasks accessMask,
			OpenVirtualDiskFlags flags,
			OpenVirtualDiskParametersVersion2 parameters)
		{
			_logger.Debug("Open disk {0}", path);

			// The path is logged before the version check, so a rejected call still leaves a debug
			// entry.
			ThrowIfBelowWindows8();

			VirtualStorageType storageType = new VirtualStorageType();
			SaferFileHandle virtualDiskHandle;
			uint error = VhdNativeMethods.OpenVirtualDisk(ref storageType,
				path,
				accessMask,
				flags,
				ref parameters,
				out virtualDiskHandle);

			ThrowIfError(error);
			return new VirtualHardDisk(virtualDiskHandle);
		}

		public void Attach(
			AttachVirtualDiskFlags flags,
			AttachVirtualDiskParameters parameters)
		{
			// Every instance query and state change starts with this check, so a closed or invalid
			// handle raises ObjectDisposedException instead of a native error code.
			ThrowIfDisposed();

			uint error = VhdNativeMethods.AttachVirtualDisk(
				_virtualDiskHandle,
				IntPtr.Zero,
				flags,
				0,
				ref parameters,
				IntPtr.Zero);

			ThrowIfError(error);
		}

		public void Detach()
		{
			ThrowIfDisposed();

			uint error = VhdNativeMethods.DetachVirtualDisk(
				_virtualDiskHandle,
				DetachVirtualDiskFlags.None,
				0);

			ThrowIfError(error);
		}

		public string GetPhysicalPath()
		{
			ThrowIfDisposed();

			StringBuilder physicalPath = new StringBuilder(1024);
			// The size passed in doubles the character count to get bytes, two per character, with
			// one extra character for the terminator: (1024 + 1) * 2 = 2050.
			uint physicalPathSize = (uint)((physicalPath.Capacity + 1) * 2);

			uint error = VhdNativeMethods.GetVirtualDiskPhysicalPath(
				_virtualDiskHandle,
				ref physicalPathSize,
				physicalPath);

			ThrowIfError(error);

			return physicalPath.ToString();
		}

		public GetVirtualDiskInfoSize GetSizeInformation()
		{
			ThrowIfDisposed();

			// Version selects which information the native call fills in, so only the Size member
			// of info is meaningful afterwards.
			GetVirtualDiskInfoVersionSize info = new GetVirtualDiskInfoVersionSize()
			{
				Version = GetVirtualDiskInfoVersion.Size
			};

			uint infoSize = (uint)Marshal.SizeOf(info);
			uint sizeUsed = 0;

			uint error = VhdNativeMethods.GetVirtualDiskInformation(
				_virtualDiskHandle,
				ref infoSize,
				ref info,
				ref sizeUsed);

			ThrowIfError(error);
			return info.Size;
		}

		public Guid GetDiskIdentifier()
		{
			ThrowIfDisposed();

			GetVirtualDiskInfoIdentifier info = new GetVirtualDiskInfoIdentifier()
			{
				Version = GetVirtualDiskInfoVersion.VirtualDiskId
			};

			uint infoSize = (uint)Marshal.SizeOf(info);
			uint sizeUsed = 0;

			uint error = VhdNativeMethods.GetVirtualDiskInformation(
				_virtualDiskHandle,
				ref infoSize,
				ref info,
				ref sizeUsed);

			// InvalidParameter is not thrown. A new random GUID is returned instead, so each such
			// call yields a different identifier.
			if (error == Win32NativeCodes.InvalidParameter)
			{
				_logger.Debug(SafeFormatter.Format(CultureInfo.InvariantCulture,
					"GetVirtualDiskInformation failed with status {0}", error));

				return Guid.NewGuid();
			}

			ThrowIfError(error);
			return info.Identifier;
		}

		public void TakeOfflineWritable()
		{
			ThrowIfDisposed();

			// The physical path is opened as a device with read and write access, sharing read and
			// write.
			string physicalPath = GetPhysicalPath();
			using (var physicalDiskHandle = NativeMethods.CreateFile(
				physicalPath,
				Replay.Common.Implementation.Win32Api.NativeTypes.FileAccess.GenericRead |
				Replay.Common.Implementation.Win32Api.NativeTypes.FileAccess.GenericWrite,
				Replay.Common.Implementation.Win32Api.NativeTypes.FileShare.Read |
				Replay.Common.Implementation.Win32Api.NativeTypes.FileShare.Write,
				IntPtr.Zero,
				Replay.Common.Implementation.Win32Api.NativeTypes.CreationDisposition.OpenExisting,
				Replay.Common.Contracts.Win32Api.NativeTypes.FileAttributes.Normal,
				IntPtr.Zero))
			{
				if (physicalDiskHandle.IsInvalid)
				{
					// The last error is read right after CreateFile, before any other call can
					// overwrite it.
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// Version carries the struct's byte size. Attributes sets only Offline while the
				// mask covers ReadOnly and Offline, so the disk goes offline and its read-only
				// attribute is cleared.
				var setDiskAttributes = new SetDiskAttributes
				{
					Version = (uint)Marshal.SizeOf(typeof(SetDiskAttributes)),
					Attributes = Replay.Common.Contracts.Win32Api.NativeTypes.DiskAttributes.Offline,
					AttributesMask =
						Replay.Common.Contracts.Win32Api.NativeTypes.DiskAttributes.ReadOnly |
						Replay.Common.Contracts.Win32Api.NativeTypes.DiskAttributes.Offline
				};

				// The struct is serialized into a byte array and sent as IOCTL input; no output
				// buffer is supplied.
				byte[] setDiskAttributesBuffer = Win32.Serialize(setDiskAttributes);
				uint outSize = 0;

				bool success = NativeMethods.DeviceIoControl(
					physicalDiskHandle,
					IOControlCode.IoctlDiskSetAttributes,
					setDiskAttributesBuffer,
					(uint)setDiskAttributesBuffer.Length,
					null,
					0,
					ref outSize,
					IntPtr.Zero);

				if (!success)
				{
					throw new Win32Exception(
						Marshal.GetLastWin32Error());
				}
			}
		}

		public void Close()
		{
			Dispose();
		}

		/// <summary>
		/// The byte count comes from value.Length, so a null value throws before any native call.
		/// </summary>
		public void WriteCustomMetadata(Guid key, byte[] value)
		{
			uint error = VhdNativeMethods.SetVirtualDiskMetadata(
				_virtualDiskHandle,
				ref key,
				(uint)value.Length,
				value);

			ThrowIfError(error);
		}

		public byte[] ReadCustomMetadata(Guid key)
		{
			// The first call uses a one-byte buffer to probe the size. NotFound returns null, and
			// an insufficient-buffer result leaves the required size in bufferSize. Any other
			// failure throws, while a success falls through to a second read.
			uint bufferSize = 1;
			byte[] buffer = new byte[bufferSize];
			uint error = VhdNativeMethods.GetVirtualDiskMetadata(
				_virtualDiskHandle,
				ref key,
				ref bufferSize,
				buffer);

			if (error == Win32NativeCodes.NotFound)
			{
				return null;
			}

			const uint ErrorInsufficientBuffer = 0xEA;
			if (error != ErrorInsufficientBuffer)
			{
				ThrowIfError(error);
			}

			// bufferSize now holds the size reported by the first call (for example, 16 for a
			// 16-byte item), and the second call fills an array of exactly that length.
			buffer = new byte[bufferSize];
			error = VhdNativeMethods.GetVirtualDiskMetadata(
				_virtualDiskHandle,
				ref key,
				ref bufferSize,
				buffer);

			ThrowIfError(error);
			return buffer;
		}

		public void DeleteCustomMetadata(Guid key)
		{
			uint error = VhdNativeMethods.DeleteVirtualDiskMetadata(_virtualDiskHandle, ref key);
			ThrowIfError(error);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// An SEHException raised while releasing the handle is logged and swallowed, so neither
		/// Dispose nor the finalizer lets it escape; disposing only appears in the log.
		/// </summary>
		private void Dispose(bool disposing)
		{
			try
			{
				_virtualDiskHandle.Dispose();
			}
			catch (System.Runtime.InteropServices.SEHException)
			{
				DebuggerUtils.Break();
				_logger.Warn("Looks like we got SEH exception. Debugger attached: {0} in dispose {1} context",
					System.Diagnostics.Debugger.IsAttached,
					disposing);

				_logger.Warn("Debug build!");
			}
		}

		private void ThrowIfDisposed()
		{
			// A null, closed or invalid handle all count as disposed.
			if (_virtualDiskHandle == null ||
				_virtualDiskHandle.IsClosed ||
				_virtualDiskHandle.IsInvalid)
			{
				throw new ObjectDisposedException(
					"VHD has been already closed.");
			}
		}

		private static void ThrowIfError(uint error)
		{
			if (error != Win32NativeCodes.Success)
			{
				// The unsigned native code is cast to int, because that is the type the
				// Win32Exception constructor takes.
				throw new Win32Exception((int)error);
			}
		}

		private static void ThrowIfBelowWindows8()
		{
			if (Environment.OSVersion.Version < new Version(6, 2))
			{
				throw new NotSupportedException("This method is not supported until Windows 8 and Windows Server 2012.");
			}
		}
	}
}
