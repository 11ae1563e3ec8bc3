/*
 * Handles driver metadata on an offline volume for file systems other than FAT, passing flag,
 * failover-file and epoch operations straight to the native wrapper with the mount point. It also
 * manages the driver's change log file under System Volume Information, named from the mount point
 * and driver id: one method creates it and fills it with random bytes up to a fixed size, another
 * reports the clusters it occupies. Both file operations run with backup and restore privileges
 * enabled for their duration.
 */
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Security;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Security;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Replay.Common.Implementation.Virtualization
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Fs", Justification = "FsFlt is FsFlt")]
    public class OfflineDriverVolumeFsFlt : IOfflineDriverVolume
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// 8192 entries of 16 bytes each give LogFileSize = 131072 bytes (128K).
        /// </summary>
        public const ulong MaxChangesInLogFile = 8 * 1024;
        private const ulong ChangeLogEntrySize = 16;

        // Total log file size in number of bytes
        // default is 128K
        private const ulong LogFileSize = ChangeLogEntrySize * MaxChangesInLogFile;

        /// <summary>
        /// Size of each random-filled buffer; since it equals LogFileSize, the fill loop in
        /// CreateLogFileForPostProcessingChanges runs exactly once.
        /// </summary>
        private const int GarbageBufferSize = 128 * 1024; // 128K

        private readonly string _mountPoint;
        private readonly Guid _driverId;
        private readonly ITevoLibWrapper _tevoLibWrapper;
        private readonly IWin32 _win32;

        public OfflineDriverVolumeFsFlt( string mountPoint, Guid driverId, ITevoLibWrapper tevoLibWrapper, IWin32 win32)
        {
            _mountPoint = mountPoint;
            _driverId = driverId;
            _tevoLibWrapper = tevoLibWrapper;
            _win32 = win32;
        }

        #region IOfflineDriverVolume

        /// <summary>
        /// Flags come straight from the native wrapper, whereas the FAT handler derives them from
        /// its driver volume.
        /// </summary>
        public uint GetFlags()
        {
            var flags = _tevoLibWrapper.GetFlagsInOfflineVolume(_mountPoint);
            return flags;
        }

        public void SetFlags(uint flags)
        {
            _tevoLibWrapper.SetFlagsInOfflineVolume(_mountPoint, flags);
        }

        public void SetFailoverFileClean()
        {
            _tevoLibWrapper.SetFailoverFileClean(_mountPoint);
        }

        public void SetEpoch(uint newEpochNumber, uint previousEpochNumber)
        {
            _tevoLibWrapper.SetEpochInOfflineVolume(_mountPoint, newEpochNumber, previousEpochNumber);
        }

        public System.Collections.Generic.ICollection<ClusterExtent> GetLogFileAllocatedClusters()
        {
            // Since this file already exists on the volume, we need to enable the backup privilege to open the file without FILE_FLAG_BACKUP_SEMANTICS
            // and restore privilege to allow us to open it with Read-Write but the AcessToken's DACL.
            
            var changeLogFileName = GetPostProcessingLogFileName(_driverId, _mountPoint);

            // Each privilege scope ends when its using block exits, innermost first, after the
            // reader has been disposed.
            using(Privileges.Enable(PrivilegeName.SE_BACKUP))
            {
                using (Privileges.Enable(PrivilegeName.SE_RESTORE))
                {
                    using (Privileges.Enable(PrivilegeName.SE_MANAGE_VOLUME))
                    {
                        using (var nativeIOReader = _win32.OpenFileForRead(changeLogFileName, true /*unbuffered*/))
                        {
                            // Extents are copied into a new list, so the result stays usable after
                            // the reader is disposed.
                            var fileExtents = new List<ClusterExtent>(nativeIOReader.GetExtents());

                            return fileExtents;
                        }
                    }
                }
            }
        }

        public void CreateLogFileForPostProcessingChanges()
        {
            // Since this file should not exist on the volume, we need to enable the backup and restore privileges to create 
            // this file with Read-Write but AccessToken's DACL.

            var changeLogFileName = GetPostProcessingLogFileName(_driverId, _mountPoint);

            using (Privileges.Enable(PrivilegeName.SE_BACKUP))
            {
                using (Privileges.Enable(PrivilegeName.SE_RESTORE))
                {
                    _logger.Debug("Creating driver change log '{0}'", changeLogFileName);
                   using (var nativeIOWriter = _win32.CreateFileForWrite(changeLogFileName, true))
                    {
                        _logger.Debug("Setting driver change log size to {0} bytes", LogFileSize);
                        // The file is sized to LogFileSize before any data is written, then filled
                        // from offset 0 upward.
                        nativeIOWriter.SetFileSize(LogFileSize);
                        ulong bytesWritten = 0;
                        Random random = new Random();
                        while (bytesWritten < LogFileSize)
                        {
                            // A new 128K buffer is filled with random bytes on each pass, so the
                            // file content is random rather than zeros.
                            var garbageBuffer = new byte[GarbageBufferSize];
                            random.NextBytes(garbageBuffer);

                            using (var adHocBuffer = new AdHocBuffer<byte>(garbageBuffer))
                            {
                                // writeOpSize is what remains of the file; with both sizes at
                                // 131072, the first pass writes 131072 bytes from offset 0,
                                // bytesWritten reaches LogFileSize and the loop ends.
                                ulong writeOpSize = LogFileSize - bytesWritten;
                                // if LogFileSize is less than 128KB we only want to write the requested amount of data
                                if (writeOpSize > LogFileSize)
                                {
                                    writeOpSize = LogFileSize;
                                }
                                
                                // Each write is waited on synchronously, so the writer is not
                                // disposed while a write is still pending.
                                nativeIOWriter.StartWrite(adHocBuffer, 0, bytesWritten, writeOpSize, null).Wait();
                                bytesWritten += writeOpSize;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region private

        private static string GetPostProcessingLogFileName(Guid tevoGuid, string mountPoint)
        {
            // The mount point is prefixed as given with no separator added; for example 'E:'
            // yields 'E:\System Volume Information\AALog_{<guid>}_00000000.log', the tripled
            // braces in the format producing literal braces around the guid.
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{{{3}}}_00000000.log", mountPoint, "\\System Volume Information", "\\AALog_", tevoGuid);
        }
        #endregion
    }
}
