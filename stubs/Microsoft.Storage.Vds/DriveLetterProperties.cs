// Stand-in for Microsoft.Storage.Vds.DriveLetterProperties (VDS_DRIVE_LETTER_PROP) of the VDS
// interop library: a drive letter and whether a volume uses it.
namespace Microsoft.Storage.Vds
{
    public struct DriveLetterProperties
    {
        public char Letter { get; set; }

        public int Used { get; set; }
    }
}
