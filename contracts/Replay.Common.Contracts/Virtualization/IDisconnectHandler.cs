using System;
using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Runs an action of an export on a target machine, retrying it across network drops and
    /// reconnects of the machine.
    /// </summary>
    public interface IDisconnectHandler
    {
        void ExecuteWithRetry(Action action, string actionName);

        /// <summary>As above; the callback gets the machine's new disks (by disk number) when they were replaced.</summary>
        void ExecuteWithRetry(Action action, string actionName, Action<IDictionary<uint, IVirtualDisk>> virtualDisksReplacedCallback);
    }
}
