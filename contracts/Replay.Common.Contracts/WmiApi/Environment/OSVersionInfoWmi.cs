namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// Operating system information read over WMI.
    /// </summary>
    public class OSVersionInfoWmi
    {
        public OSVersionInfoWmi(OSInfo osInfo)
        {
            WmiVersionInfo = osInfo;
        }

        public OSInfo WmiVersionInfo { get; }
    }
}
