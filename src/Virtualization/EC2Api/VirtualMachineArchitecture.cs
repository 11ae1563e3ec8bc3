namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// The architecture of an EC2 image, also spelled as EC2 names it (i386, x86_64).
    /// </summary>
    public enum VirtualMachineArchitecture
    {
        X86,
        X64,
        i386 = X86,
        x86_64 = X64
    }
}
