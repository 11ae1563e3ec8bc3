namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// MEDIA_TYPE numbers of a disk geometry; Win32_LogicalDisk.MediaType uses the same numbers.
    /// </summary>
    public enum MediaType
    {
        Unknown = 0,
        MediaTypeUnknown = Unknown,
        RemovableMedia = 11,
        FixedMedia = 12
    }
}
