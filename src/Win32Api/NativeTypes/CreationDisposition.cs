namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    /// <summary>
    /// dwCreationDisposition of CreateFile.
    /// </summary>
    public enum CreationDisposition : uint
    {
        OpenExisting = 3,
    }
}
