namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System.CodeDom.Compiler;

    /// <summary>
    /// Describes what kind of name should be returned for the local computer.
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    public enum ComputerNameFormat
    {
        ComputerNameNetBIOS,

        ComputerNameDnsHostname,

        ComputerNameDnsDomain,

        ComputerNameDnsFullyQualified,

        ComputerNamePhysicalNetBIOS,

        ComputerNamePhysicalDnsHostname,

        ComputerNamePhysicalDnsDomain,

        ComputerNamePhysicalDnsFullyQualified,

        ComputerNameMax,
    }
}
