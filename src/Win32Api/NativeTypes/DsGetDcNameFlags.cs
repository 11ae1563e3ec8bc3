namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.CodeDom.Compiler;

    /// <summary>
    /// Flags for describing how to get the name of a domain controller.
    /// </summary>
    [Flags]
    [GeneratedCode("Manually", "N/A")]
    internal enum DsGetDcNameFlags : uint
    {
        DS_FORCE_REDISCOVERY = 0x00000001,

        DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,

        DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,

        DS_GC_SERVER_REQUIRED = 0x00000040,

        DS_PDC_REQUIRED = 0x00000080,

        DS_BACKGROUND_ONLY = 0x00000100,

        DS_IP_REQUIRED = 0x00000200,

        DS_KDC_REQUIRED = 0x00000400,

        DS_TIMESERV_REQUIRED = 0x00000800,

        DS_WRITABLE_REQUIRED = 0x00001000,

        DS_GOOD_TIMESERV_PREFERRED = 0x00002000,

        DS_AVOID_SELF = 0x00004000,

        DS_ONLY_LDAP_NEEDED = 0x00008000,

        DS_IS_FLAT_NAME = 0x00010000,

        DS_IS_DNS_NAME = 0x00020000,

        DS_RETURN_DNS_NAME = 0x40000000,

        DS_RETURN_FLAT_NAME = 0x80000000,
    }
}
