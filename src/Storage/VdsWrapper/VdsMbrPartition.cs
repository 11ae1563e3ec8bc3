/*
 * Exposes an SDK MBR partition through IVdsMbrPartition. It reads offset, size and the MBR type
 * from the wrapped object on each access and forwards deletion with its force flags.
 */
using Replay.Common.Contracts.Win32Api.NativeTypes;
using SdkMbrPartition = Microsoft.Storage.Vds.Advanced.MbrPartition;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    /// <summary> Wraps Microsoft.Storage.Vds.Advanced.MbrPartition  </summary>
    public class VdsMbrPartition : IVdsMbrPartition
    {
        public VdsMbrPartition(SdkMbrPartition partition)
        {
            _partition = partition;
        }

        public ulong Offset
        {
            get { return _partition.Offset; }
        }

        public ulong Size
        {
            get { return _partition.Size; }
        }

        public PartitionType MbrPartitionType
        {
            // The raw MBR type value is cast straight to PartitionType, so a value with no named
            // member still comes through as that number.
            get { return (PartitionType) _partition.MbrPartitionType; }
        }

        public void Delete(bool force, bool forceProtected)
        {
            _partition.Delete(force, forceProtected);
        }

        private readonly SdkMbrPartition _partition;
    }
}
