/*
 * Resolves a file name to itself, returning the input unchanged, null included.
 */
using Replay.Common.Contracts.FileTransferring;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class SimpleFileNameResolver : IFileNameResolver
    {
        public string ResolveFileName(string fileName)
        {
            return fileName;
        }
    }
}
