// Stands in for NetFwTypeLib, the COM interop of Windows Firewall (FirewallAPI.dll), which no
// registry serves: declarations only, the members the library calls. The COM objects behind them
// (ProgIDs HNetCfg.FwPolicy2 and HNetCfg.FwRule) exist on Windows only.
namespace NetFwTypeLib
{
    /// <summary>One firewall rule.</summary>
    public interface INetFwRule
    {
        string Name { get; set; }

        string Description { get; set; }

        string ApplicationName { get; set; }

        int Protocol { get; set; }

        string LocalPorts { get; set; }

        NET_FW_RULE_DIRECTION_ Direction { get; set; }

        int Profiles { get; set; }

        NET_FW_ACTION_ Action { get; set; }

        bool Enabled { get; set; }
    }
}
