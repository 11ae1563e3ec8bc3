namespace Replay.Common.Contracts.Virtualization
{
    public interface IWindowsAzureVhdVirtualDiskFactory
    {
    }
}
