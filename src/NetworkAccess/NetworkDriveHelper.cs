/*
 * Wraps the Windows calls WNetAddConnection2W and WNetCancelConnection2W. Any positive status is
 * turned into a Win32Exception, and NetworkShareMapper switches on its NativeErrorCode. Adding a
 * connection and mapping a drive both use WNetAddConnection2W; mapping also sets a local name.
 * Removing a connection and unmapping a drive cancel it by share name or by local name.
 */
using System;

namespace Replay.Common.Implementation.NetworkAccess
{
    public class NetworkDriveHelper : INetworkDriveHelper
    {
        public void AddNetworkConnection(string shareName, string userName, string password)
        {
            var resource = new NativeMethods.NetResource { dwType = NativeMethods.ResourceType.Disk, lpRemoteName = shareName };
            // Only the disk type and remote name are set, so no local device is assigned.
            // Credentials are passed through as given, unlike MapDrive, which nulls out empty
            // ones.
            int status = NativeMethods.WNetAddConnection2W(ref resource, password, userName, 0x00000004);
            if (status > 0)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }
        }

        public void RemoveNetworkConnection(string shareName)
        {
            // The third argument is the force flag, fixed to 1 here, so the connection is dropped
            // even if files on it are still open.
            int status = NativeMethods.WNetCancelConnection2W(shareName, 0, 1);
            if (status > 0)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }
        }

        public void MapDrive(string shareName, string localName, string userName, string password)
        {
            var resource = new NativeMethods.NetResource
                {
                    dwScope = NativeMethods.ResourceScope.GlobalNet,
                    dwType = NativeMethods.ResourceType.Disk,
                    dwDisplayType = NativeMethods.ResourceDisplaytype.Share,
                    dwUsage = NativeMethods.ResourceUsage.Connectable,
                    lpRemoteName = shareName,
                    lpLocalName = localName
                };
            // Empty credentials become null so that WNetAddConnection2W uses the current user's
            // defaults; an empty string would be sent as a literal blank value.
            if (string.IsNullOrEmpty(userName))
            {
                userName = null;
            }

            if (string.IsNullOrEmpty(password))
            {
                password = null;
            }

            int status = NativeMethods.WNetAddConnection2W(ref resource, password, userName, 0);

            if (status > 0)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }
        }

        public void UnmapDrive(string localName, bool isForced)
        {
            // Convert.ToInt32 turns isForced into the 1 or 0 that the force argument expects.
            int status = NativeMethods.WNetCancelConnection2W(localName, 0, Convert.ToInt32(isForced));
            if (status > 0)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }
        }
    }
}
