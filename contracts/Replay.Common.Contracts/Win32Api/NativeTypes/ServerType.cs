using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// The SV_TYPE_* flags of a server in the browse list (lmserver.h, NetServerEnum).
    /// </summary>
    [Flags]
    public enum ServerType : uint
    {
        None = 0,
        SvTypeWorkstation = 0x1,
        SvTypeServer = 0x2,
        /// <summary>SV_TYPE_SERVER: lmserver.h names it "all LAN Manager servers".</summary>
        SvVersionsLanmanServer = SvTypeServer,
        SvTypeDomainCtrl = 0x8,
        SvTypeDomainBakCtrl = 0x10,
        SvTypeDomainMember = 0x100,
        SvTypePrintServer = 0x200,
        SvTypeNt = 0x1000,
        SvTypeLocalListOnly = 0x40000000
    }
}
