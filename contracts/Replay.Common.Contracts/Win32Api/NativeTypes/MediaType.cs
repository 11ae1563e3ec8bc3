namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// MEDIA_TYPE numbers; Win32_LogicalDisk.MediaType uses the same numbers.
    /// </summary>
    public enum MediaType
    {
        Unknown = 0,
        RemovableMedia = 11,
        FixedMedia = 12
    }
}
