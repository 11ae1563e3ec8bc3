namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.CodeDom.Compiler;

    //http://msdn.microsoft.com/en-us/library/windows/desktop/ee621017%28v=vs.85%29.aspx
    [GeneratedCode("Manually", "N/A")]
    public enum WtsInfoClass
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType,
        WTSIdleTime,
        WTSLogonTime,
        WTSIncomingBytes,
        WTSOutgoingBytes,
        WTSIncomingFrames,
        WTSOutgoingFrames,
        WTSSessionInfo = 24
    }
}
