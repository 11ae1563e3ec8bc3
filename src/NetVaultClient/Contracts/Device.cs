/*
 * Describes a library device by its bays, drive and slot counts, id, machine, name, status,
 * product and vendor. It has no JSON attributes, so the property names are the wire names.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.NetVaultClient;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class Device
    {
        public IEnumerable<string> Bays { get; set; }

        public int DriveCount { get; set; }

        public int SlotCount { get; set; }

        public string LibraryId { get; set; }

        public string LibraryMachine { get; set; }

        public string LibraryName { get; set; }

        public DeviceStatus LibraryStatus { get; set; }

        public string Product { get; set; }

        public string Vendor { get; set; }
    }
}
