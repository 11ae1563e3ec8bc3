/*
 * Exposes an SDK GPT partition through IVdsGptPartition. It reads offset, size and the GPT type
 * GUID from the wrapped object on each access and forwards deletion with its two force flags.
 */
using System;
using SdkGptPartition = Microsoft.Storage.Vds.Advanced.GptPartition;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    /// <summary> Wraps Microsoft.Storage.Vds.Advanced.GptPartition  </summary>
    public class VdsGptPartition : IVdsGptPartition
    {
        public VdsGptPartition(SdkGptPartition partition)
        {
            // No null check is made, so a null partition only fails when a member is first used.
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

        public Guid GptPartitionType
        {
            get { return _partition.GptPartitionType; }
        }

        public void Delete(bool force, bool forceProtected)
        {
            _partition.Delete(force, forceProtected);
        }

        private readonly SdkGptPartition _partition;
    }
}
