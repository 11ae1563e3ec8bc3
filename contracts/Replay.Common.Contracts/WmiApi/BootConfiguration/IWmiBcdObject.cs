using System.Management;

namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// A BCD WMI object (BcdStore or BcdObject) that methods are called on.
    /// </summary>
    public interface IWmiBcdObject
    {
        ManagementObject WmiObject { get; }
    }
}
