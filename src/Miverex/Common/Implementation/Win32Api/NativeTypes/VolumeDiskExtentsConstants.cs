/*
 * Holds one named limit, 512, on the number of disk extents.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    public static class VolumeDiskExtentsConstants
    {
        public const int MaxNumberOfExtents = 512;
    }
}
