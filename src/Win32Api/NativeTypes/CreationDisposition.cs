namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    /// <summary>
    /// dwCreationDisposition of CreateFile.
    /// </summary>
    public enum CreationDisposition : uint
    {
        CreateAlways = 2,

        OpenExisting = 3,
    }
}
