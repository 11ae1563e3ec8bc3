/*
 * The common partition shape: a byte offset and size, plus deletion with two force flags.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    public interface IVdsPartition
    {
        ulong Offset { get; }
        ulong Size { get; }

        void Delete(bool force, bool forceProtected);
    }
}
