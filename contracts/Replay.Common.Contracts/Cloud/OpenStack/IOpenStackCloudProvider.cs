namespace Replay.Common.Contracts.Cloud.OpenStack
{
    /// <summary>
    /// OpenStack Swift (Rackspace Cloud Files): containers of the credentials' region.
    /// </summary>
    public interface IOpenStackCloudProvider : ICloudProvider
    {
    }
}
