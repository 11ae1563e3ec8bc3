namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    public interface IEC2ImageIdRetriever
    {
        /// <summary>The previous image when it still exists, else an Amazon image; null when none fits.</summary>
        string GetImageId(string previousAmiId, VirtualMachineArchitecture architecture, VirtualMachineOperatingSystem operatingSystem);
    }
}
