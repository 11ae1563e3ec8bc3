namespace Replay.Common.Contracts.Cloud
{
    /// <summary>
    /// The folder delimiter of object names in every cloud store.
    /// </summary>
    public static class CloudConstants
    {
        public const string Delimiter = "/";

        public const char DelimiterChar = '/';
    }
}
