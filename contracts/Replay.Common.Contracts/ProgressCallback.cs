namespace Replay.Common.Contracts
{
    /// <summary>
    /// Reports how many of the total bytes are done.
    /// </summary>
    public delegate void ProgressCallback(ulong bytesDone, ulong bytesTotal);
}
