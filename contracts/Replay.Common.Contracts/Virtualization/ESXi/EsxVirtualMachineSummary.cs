using Replay.Common.Contracts.CollectionDataContracts;
using WCFClientBase;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A virtual machine: where it is, its state and addresses; Error is set when its state could not be read.
    /// </summary>
    public class EsxVirtualMachineSummary : EsxObjectBaseSummary
    {
        public string Uuid { get; set; }

        public string Ip { get; set; }

        public StringCollection AllIpAddresses { get; set; }

        public string HostName { get; set; }

        public bool IsConnected { get; set; }

        public bool IsPoweredOn { get; set; }

        public bool IsPaused { get; set; }

        public bool IsVMToolsOk { get; set; }

        public bool IsConsolidationNeeded { get; set; }

        public ulong Size { get; set; }

        public EsxVirtualMachineLocation Location { get; set; }

        public ServerError Error { get; set; }
    }
}
