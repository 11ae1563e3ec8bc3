namespace Replay.Common.Contracts.Cloud.Google
{
    /// <summary>
    /// Google Cloud Storage: containers are buckets of the credentials' project.
    /// </summary>
    public interface IGoogleCloudProvider : ICloudProvider
    {
    }
}
