namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// MEDIA_TYPE values of a disk geometry.
    /// </summary>
    public enum MediaType
    {
        MediaTypeUnknown = 0,
        FixedMedia = 12,
    }
}
