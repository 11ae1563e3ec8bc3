using System.Collections.ObjectModel;
using Replay.Common.Contracts.WmiApi.Environment;

namespace Replay.Common.Contracts.Metadata.DeviceDrivers
{
    /// <summary>
    /// The machine's devices, as WMI describes them.
    /// </summary>
    public class DevicesCollection : Collection<DeviceInformationDictionary>
    {
    }
}
