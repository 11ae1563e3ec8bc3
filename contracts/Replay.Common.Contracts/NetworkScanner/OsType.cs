namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// The kind of a found computer, as its server type flags tell.
    /// </summary>
    public enum OsType
    {
        Unknown = 0,
        Server = 1,
        Renderer = 2
    }
}
