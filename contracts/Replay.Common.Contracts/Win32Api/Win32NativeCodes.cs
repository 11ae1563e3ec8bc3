namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// Win32 error codes that callers test return values against.
    /// </summary>
    public static class Win32NativeCodes
    {
        public const uint Success = 0;

        public const uint InvalidParameter = 87;

        public const uint NotFound = 1168;
    }
}
