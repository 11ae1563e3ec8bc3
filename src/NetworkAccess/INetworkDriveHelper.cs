/*
 * Declares adding and removing credentialed share connections, and mapping or unmapping a share to
 * a local name, where unmapping can be forced.
 */
namespace Replay.Common.Implementation.NetworkAccess
{
    public interface INetworkDriveHelper
    {
        void AddNetworkConnection(string shareName, string userName, string password);
        void RemoveNetworkConnection(string shareName);
        void MapDrive(string shareName, string localName, string userName, string password);
        void UnmapDrive(string localName, bool isForced);
    }
}
