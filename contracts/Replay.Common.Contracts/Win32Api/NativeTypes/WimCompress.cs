namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// dwCompressionType of WIMCreateFile.
    /// </summary>
    public enum WimCompress : uint
    {
        None = 0,
    }
}
