using System.Collections.Generic;

namespace Replay.Common.Contracts.AD
{
    /// <summary>
    /// Host and network look-ups: login parsing, local-host test, local address, reachable
    /// machines, free TCP port and the machine's DNS domain.
    /// </summary>
    public interface INetworkHelper
    {
        void ParseLogin(string login, out string domain, out string userName);

        bool IsLocalHost(string machineName);

        string GetLocalIP();

        MachineInfosCollection GetOnlineMachines(IEnumerable<MachineInfo> machines);

        uint GetNextAvailablePort(uint currentPort);

        string GetDomain();
    }
}
