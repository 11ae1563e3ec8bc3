// Stands in for NetFwTypeLib, the COM interop of Windows Firewall (FirewallAPI.dll), which no
// registry serves: declarations only, the members the library calls. The COM objects behind them
// (ProgIDs HNetCfg.FwPolicy2 and HNetCfg.FwRule) exist on Windows only.
using System.Collections;

namespace NetFwTypeLib
{
    /// <summary>The firewall rules, enumerated as INetFwRule.</summary>
    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);

        void Remove(string name);
    }
}
