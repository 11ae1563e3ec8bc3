namespace Replay.Common.Implementation.Storage.WinApiWrapper
{
    /// <summary>
    /// A physical disk described through the Win32 disk IOCTLs.
    /// </summary>
    public interface IWinApiDisk : IDiskInfo
    {
    }
}
