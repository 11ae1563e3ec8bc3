// Stands in for NetFwTypeLib, the COM interop of Windows Firewall (FirewallAPI.dll), which no
// registry serves: declarations only, the members the library calls. The COM objects behind them
// (ProgIDs HNetCfg.FwPolicy2 and HNetCfg.FwRule) exist on Windows only.
namespace NetFwTypeLib
{
    /// <summary>The firewall policy of all profiles.</summary>
    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }

        int CurrentProfileTypes { get; }

        bool IsRuleGroupEnabled(int profileTypesBitmask, string group);

        void EnableRuleGroup(int profileTypesBitmask, string group, bool enable);
    }
}
