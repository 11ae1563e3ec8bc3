namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.CodeDom.Compiler;

    // http://msdn.microsoft.com/en-us/library/aa383862%28v=vs.85%29.aspx
    [GeneratedCode("Manually", "N/A")]
    public enum WtsConnecstateClass
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit,
    }
}
