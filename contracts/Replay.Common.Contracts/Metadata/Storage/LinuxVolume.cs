namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A volume of a Linux agent.
    /// </summary>
    public class LinuxVolume : Volume
    {
    }
}
