// Stands in for NetFwTypeLib, the COM interop of Windows Firewall (FirewallAPI.dll), which no
// registry serves: declarations only, the members the library calls. The COM objects behind them
// (ProgIDs HNetCfg.FwPolicy2 and HNetCfg.FwRule) exist on Windows only.
namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }
}
