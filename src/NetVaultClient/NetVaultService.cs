using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.NetVaultClient;

namespace Replay.Common.Implementation.NetVaultClient
{
    /// <summary>
    /// The product's view of the tape devices over one client session; disposing it logs off.
    /// </summary>
    internal sealed class NetVaultService : INetVaultService
    {
        private readonly INetVaultClient _client;

        public NetVaultService(INetVaultClient client)
        {
            _client = client;
        }

        public void CreateVirtualDevice(CreateVirtualDevice device)
        {
            _client.CreateSingleVirtualDiskDevice(device.ToVirtualDiskDevice());
        }

        public void CreateVirtualTape(CreateVirtualTape tape)
        {
            _client.CreateVirtualTypeLibrary(tape.ToVirtualTapeLibrary());
        }

        /// <summary>
        /// Each device gets the drives of its bays from one drive query.
        /// </summary>
        public IEnumerable<TapeDevice> GetTapeDevices()
        {
            var drives = _client.GetDriveInfo().ToList();
            return _client.GetDevices().Select(device => device.ToTapeDrive(drives)).ToList();
        }

        public IEnumerable<TapeDevice> GetAvailableStorageDevices(string machine)
        {
            return _client.GetAvailableStorageDevices(machine).Select(device => device.ToTapeDevice()).ToList();
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
