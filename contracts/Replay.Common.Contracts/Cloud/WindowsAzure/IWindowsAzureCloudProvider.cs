namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    /// <summary>
    /// Azure blob storage: containers of block blobs.
    /// </summary>
    public interface IWindowsAzureCloudProvider : ICloudProvider
    {
    }
}
