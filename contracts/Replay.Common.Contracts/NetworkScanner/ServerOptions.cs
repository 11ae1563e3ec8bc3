namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// What a found computer serves.
    /// </summary>
    public enum ServerOptions
    {
        Unknown = 0,
        IsLanManServerInstalled = 1
    }
}
