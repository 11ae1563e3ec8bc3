namespace Replay.Common.Contracts.OperatingSystem
{
    /// <summary>
    /// The appliance's storage metadata could not be read into the cache.
    /// </summary>
    public class ApplianceMetadataNotFoundException : ApplianceMetadataException
    {
        public ApplianceMetadataNotFoundException(string message)
            : base(message)
        {
        }
    }
}
