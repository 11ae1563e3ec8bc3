// Stand-in for Microsoft.Storage.Vds.InputDisk (VDS_INPUT_DISK) of the VDS interop library: a disk
// and the bytes a new volume takes of it.
using System;

namespace Microsoft.Storage.Vds
{
    public class InputDisk
    {
        public Guid DiskId { get; set; }

        public ulong Size { get; set; }
    }
}
