using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Common.Implementation.ReplayEngine.Message;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.Win32Api;
using Cloud.Common.Contracts.Storage;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Implementation.Utilities;
using Replay.Logging;

namespace Replay.Common.Implementation.VirtualDiskDriver
{
    /// <summary>
    /// Encapsulation of a Replay virtual disk mount.
    /// </summary>
    public class VirtualDiskDriverMount : IVirtualDiskDriverMount
    {
        /// <summary>
        /// Poll step in milliseconds used while waiting for a new mount's mount point to appear.
        /// </summary>
        const int DelayInterval = 1000;

        readonly ITevoLibWrapper _tevoLibWrapper;

        readonly IWin32 _win32;
        readonly QueryVolumeOutput _output;
        readonly IPEndPoint _endPoint;
        readonly VolumeName _userModeVolumeName;
        readonly VirtualDiskDriverConfiguration _configuration;
        readonly string _estimatedMountPoint;
        string _mountPoint;

        static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Builds a mount that is only described, not backed by a live driver query: no wrapper,
        /// Win32 or configuration is set, so Dismount and the mount point wait cannot be used, and
        /// MountPoint returns the given mount point as is.
        /// </summary>
        public VirtualDiskDriverMount(string volumeId, VolumeName volumeName, string mountPoint, string remoteMountName, MountType mountType)
        {
            var flags = mountType.ToMountFlags();
            _output = new QueryVolumeOutput { ImageFile = volumeId, Flags = (ushort)flags };
            _userModeVolumeName = volumeName;
            RemoteMountName = remoteMountName;
            _mountPoint = mountPoint;
        }

        /// <summary>
        /// Builds a mount from a driver query result; with a null configuration MountPoint makes
        /// one lookup and never waits.
        /// </summary>
        public VirtualDiskDriverMount(ITevoLibWrapper tevoLibWrapper, IWin32 win32, QueryVolumeOutput output, VirtualDiskDriverConfiguration configuration, string estimatedMountPoint = null)
        {
            _tevoLibWrapper = tevoLibWrapper;
            _win32 = win32;
            _output = output;
            // The engine address arrives as a packed integer, the same form MountInternal builds
            // from the address bytes.
            var ip = new IPAddress(_output.ReplayEngineIPAddress);
            _endPoint = new IPEndPoint(ip, (int)_output.ReplayEnginePort);
            _configuration = configuration;
            RemoteMountName = "localhost";
            // The kernel name is converted once here so every later Win32 lookup uses the
            // user-mode form.
            _userModeVolumeName = UserDeviceNameFromKernelDeviceName(output.VolumeName);
            _estimatedMountPoint = estimatedMountPoint;
        }

        /// <summary>
        ///     Gets the mount point.
        /// </summary>
        public string MountPoint => GetMountPoint();

        /// <summary>
        ///     Gets the virtual volume name.
        /// </summary>
        public VolumeName VirtualVolumeName => _userModeVolumeName;

        /// <summary>
        ///     Gets the volume's real name (to distinguish it from the virtual name we give the volume using <see cref="VirtualVolumeName" />).
        /// </summary>
        public string VolumeImageId => _output.ImageFile;

        /// <summary>
        ///     Gets the volume's real name (to distinguish it from the virtual name we give the volume using <see cref="VirtualVolumeName" />).
        /// </summary>
        public global::Cloud.Common.Contracts.Storage.VolumeImageId CloudVolumeImageId => global::Cloud.Common.Contracts.Storage.VolumeImageId.FromString(_output.ImageFile);

        /// <summary>
        ///     Gets the epoch number for this mount.
        /// </summary>
        public uint Epoch => _output.Epoch;

        /// <summary>
        ///     Gets the start epoch number for this mount.
        ///     <para />
        ///     This reflects the first epoch to which the mount can be moved.  All mounts will have a starting epoch number for 
        ///     the sake of simplicity, but it will be different for different kinds of Replay Images.
        /// </summary>
        public uint StartEpoch => _output.StartEpoch;

        /// <summary>
        ///     Gets the IP end-point for the Replay Engine over which this mount is managed.
        /// </summary>
        public IPEndPoint ReplayEngineEndPoint => _endPoint;

        /// <summary>
        ///     Gets the encapsulated file header for the file in which this mount's volume image lives.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
            Justification = "It's fine in this case.")]
        public byte[] RawHeader => _output.Header;

        /// <summary>
        ///     Gets the flags for this mount.
        /// </summary>
        public MountFlags Flags => (MountFlags)_output.Flags;

        /// <summary>
        ///     Gets the number of streams for this mount.
        /// </summary>
        public uint StreamCount => _output.StreamCount;

        /// <summary>
        /// Mount point name (used when mount point is on remote host).
        /// </summary>
        public string RemoteMountName { get; private set; }

        /// <summary>
        ///     Dismounts the mount.
        /// </summary>
        public void Dismount()
        {
            _tevoLibWrapper.DismountVirtualDiskVolume(_output.VolumeName);
        }

        /// <summary>
        /// The raw header starts with a fixed legacy header; the serialized object of type T
        /// follows directly after it, so reading starts at that struct's marshalled size.
        /// </summary>
        public T GetEncapsulatedHeaderObject<T>()
        {
            using (var stream = new MemoryStream(RawHeader))
            {
                stream.Position = Marshal.SizeOf(typeof(LegacyFileHeader));

                var serializer = new DataContractSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// A found mount point is cached; the fallback estimate and null are not, so later calls
        /// query again.
        /// </summary>
        string GetMountPoint()
        {
            if (!string.IsNullOrEmpty(_mountPoint) || _win32 == null)
                return _mountPoint;

            try
            {
                var mp = _win32.GetVolumeMountPoint(_userModeVolumeName);
                if (_configuration != null)
                {
                    // Waits in 1000 ms steps up to the configured timeout, for example a 30 second
                    // timeout gives at most 30 extra lookups.
                    var timeoutInterval = 0;
                    var maxInterval = _configuration.MountTimeout.TotalMilliseconds;

                    while (string.IsNullOrEmpty(mp) && timeoutInterval < maxInterval)
                    {
                        Thread.Sleep(DelayInterval);
                        timeoutInterval += DelayInterval;

                        mp = _win32.GetVolumeMountPoint(_userModeVolumeName);
                    }
                }

                if (!string.IsNullOrEmpty(mp))
                {
                    _mountPoint = mp;
                    return mp;
                }

                // The estimate, such as the requested drive letter, is used only if it already
                // exists as a directory.
                return Directory.Exists(_estimatedMountPoint) ? _estimatedMountPoint : null;
            }
            catch (Win32ApiFailedException ex)
            {
                // Lookup failures on broken mounts are expected, so they are traced and answered
                // with null instead of thrown.
                _logger.TraceException(ex, "Failed to get volume mount point for volume '{0}'; this is often caused when trying to get the mount point for a broken virtual disk mount so it's not considered an error", _output.VolumeName);
                return null;
            }
        }

        static VolumeName UserDeviceNameFromKernelDeviceName(VolumeName volumeName)
        {
            // Note that the name has a trailing "\" appended 
            var guidName = volumeName.GuidName;

            // This function is necessary because the device names exposed by MVE have to be 
            // special, as the Windows Virtual Storage orchestration code doesn't like the 
            // device names coming out of MVE, which start with the standard "\??\" prefix.  
            // We change the name to start with the other standard "\\?\" prefix.
            //
            // Unfortunately, QueryDosDevice doesn't understand the MVE name, so we have to 
            // convert it so that we can get back the DOS device name.

            var newGuidName = guidName;


            // A "\??\" name such as "\??\Volume{...}" becomes "\\?\Volume{...}\"; names with
            // neither form pass through with only the trailing separator added.
            if (newGuidName.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
            {
                newGuidName = @"\\?\" + guidName.Substring(4);
            }

            if (!newGuidName.EndsWith(@"\", StringComparison.OrdinalIgnoreCase))
            {
                newGuidName += @"\";
            }

            return new VolumeName(newGuidName, volumeName.DisplayName);
        }
    }

}
