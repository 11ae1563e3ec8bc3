/*
 * Reports whether Hyper-V is present by asking the WMI wrapper whether a service named vmms
 * exists.
 */
using Replay.Common.Contracts.WmiApi.Services;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public static class HyperVInstalledHelper
    {
        public const string HyperVServiceName = "vmms";

        public static bool IsHyperVInstalled(IWmiServices wmiWrapper)
        {
            return wmiWrapper.IsServiceExist(HyperVServiceName);
        }
    }
}
