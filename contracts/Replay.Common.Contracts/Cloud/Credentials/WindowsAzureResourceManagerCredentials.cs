namespace Replay.Common.Contracts.Cloud.Credentials
{
    /// <summary>
    /// The credentials an Azure export target is created with: the storage account its disks go to.
    /// </summary>
    public class WindowsAzureResourceManagerCredentials : WindowsAzureCredentials
    {
    }
}
