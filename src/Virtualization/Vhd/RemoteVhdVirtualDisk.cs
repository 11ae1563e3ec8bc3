/*
 * Adapts the VHD disk base class to files on a remote Linux machine: each file hook the base calls
 * (existence checks, deletes, opening streams) is forwarded to the injected IRemoteLinuxMachine,
 * paths split on '/', and new layered instances reuse that same machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DiscUtils;
using DiscUtils.Vhd;
using Replay.Common.SSHClient;

namespace Replay.Common.Implementation.Virtualization.Vhd
{
    public class RemoteVhdVirtualDisk : VhdVirtualDisk
    {
        private readonly IRemoteLinuxMachine _remoteLinuxMachine;

        /// <summary>
        /// id defaults to Guid.Empty when omitted and is passed straight to the base constructor.
        /// </summary>
        internal RemoteVhdVirtualDisk(IRemoteLinuxMachine remoteLinuxMachine, Guid id = default(Guid))
            : base(id)
        {
            _remoteLinuxMachine = remoteLinuxMachine;
        }

        internal RemoteVhdVirtualDisk(Disk underlyingVhdDisk, IList<string> layers, IRemoteLinuxMachine remoteLinuxMachine, Guid id = default(Guid))
            : base(underlyingVhdDisk, layers, id)
        {
            _remoteLinuxMachine = remoteLinuxMachine;
        }

        protected override char PathSeparator => '/';

        protected override void DeleteIfExists(string diskPath)
        {
            if (_remoteLinuxMachine.FileExists(diskPath))
            {
                _remoteLinuxMachine.DeleteFile(diskPath);
            }
        }


        protected override Stream CreateDiskFileStream(string diskPath, bool readOnly, ulong? size = null)
        {
            // readOnly picks a read-only stream; otherwise the file is created or opened for
            // read/write.
            return readOnly ? _remoteLinuxMachine.OpenFileForRead(diskPath) : _remoteLinuxMachine.CreateOrOpenFileForReadWrite(diskPath);
        }

        protected override bool FileExists(string filePath)
        {
            return _remoteLinuxMachine.FileExists(filePath);
        }

        protected override void DeleteFile(string fileName)
        {
            _remoteLinuxMachine.DeleteFile(fileName);
        }


        protected override VhdVirtualDisk CreateDiskInstance(Disk internalDisk, IList<string> layers)
        {
            // No id is passed, so the new instance gets the default Guid.
            return new RemoteVhdVirtualDisk(internalDisk, layers, _remoteLinuxMachine);
        }

        protected override string GetDirectoryName(string baseFileName)
        {
            int slashIndex = baseFileName.LastIndexOf(PathSeparator);
            // Only an index above zero trims, e.g. "/vm/a.vhd" gives "/vm"; no slash (-1) or a
            // lone leading slash (0) returns the input unchanged.
            string dir = slashIndex > 0 ?
                baseFileName.Substring(0, slashIndex) :
                baseFileName;
            return dir;
        }
    }
}
