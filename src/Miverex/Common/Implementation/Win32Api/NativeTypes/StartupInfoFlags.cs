namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.CodeDom.Compiler;

    [GeneratedCode("Manually", "N/A")]
    public enum StartupInfoFlags
    {
        StartfUseShowWindow = 0x00000001,
        StartfUseStdHandles = 0x00000100
    }
}
