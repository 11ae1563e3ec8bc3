namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    /// <summary>
    /// Holds one named limit, 512, on the number of physical offsets.
    /// </summary>
    public static class VolumePhysicalOffsetsConstants
    {
        public const int MaxNumberOfPhysicalOffsets = 512;
    }
}
