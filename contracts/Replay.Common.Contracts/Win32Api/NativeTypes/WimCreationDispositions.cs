namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// dwCreationDisposition of WIMCreateFile.
    /// </summary>
    public enum WimCreationDispositions : uint
    {
        OpenExisting = 3,
    }
}
