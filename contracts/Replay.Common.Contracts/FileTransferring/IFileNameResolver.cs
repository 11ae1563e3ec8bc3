namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Maps a file name given by a peer to the name to use here.
    /// </summary>
    public interface IFileNameResolver
    {
        string ResolveFileName(string fileName);
    }
}
