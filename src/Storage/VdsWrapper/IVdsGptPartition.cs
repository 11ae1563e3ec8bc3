/*
 * A partition on a GPT disk that adds its partition type GUID.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System;

    public interface IVdsGptPartition : IVdsPartition
    {
        Guid GptPartitionType { get; }
    }
}
