using System;
using System.Collections.Generic;

namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// The tape devices of the NetVault Backup server, in the product's terms.
    /// </summary>
    public interface INetVaultService : IDisposable
    {
        void CreateVirtualDevice(CreateVirtualDevice device);

        void CreateVirtualTape(CreateVirtualTape tape);

        /// <summary>
        /// The libraries and standalone drives the server knows, each with the drives in its bays.
        /// </summary>
        IEnumerable<TapeDevice> GetTapeDevices();

        /// <summary>
        /// Devices attached to the machine that are not added to the server yet.
        /// </summary>
        IEnumerable<TapeDevice> GetAvailableStorageDevices(string machine);
    }
}
