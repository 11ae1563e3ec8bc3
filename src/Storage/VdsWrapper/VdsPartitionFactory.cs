/*
 * Turns an SDK partition returned by VDS into the matching MBR or GPT wrapper, chosen by its
 * partition style.
 */
using System;
using Microsoft.Storage.Vds;
using SdkGptPartition = Microsoft.Storage.Vds.Advanced.GptPartition;
using SdkMbrPartition = Microsoft.Storage.Vds.Advanced.MbrPartition;
using SdkPartition = Microsoft.Storage.Vds.Advanced.Partition;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    static internal class VdsPartitionFactory
    {
        public static IVdsPartition CreatePartition(SdkPartition partition)
        {
            // The downcasts below rely on Style matching the object's runtime type; a mismatch
            // raises InvalidCastException, and a null partition fails on reading Style.
            switch (partition.Style)
            {
                case PartitionStyle.Mbr:
                    return new VdsMbrPartition((SdkMbrPartition) partition);
                case PartitionStyle.Gpt:
                    return new VdsGptPartition((SdkGptPartition) partition);
                // Any other style is rejected with InvalidOperationException rather than returned
                // unwrapped.
                default:
                    throw new InvalidOperationException(StorageLocalization.UnknownPartitionType);
            }
        }
    }
}
