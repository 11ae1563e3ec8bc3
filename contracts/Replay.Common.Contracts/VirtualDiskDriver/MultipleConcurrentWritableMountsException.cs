using System;

namespace Replay.Common.Contracts.VirtualDiskDriver
{
    /// <summary>
    /// A volume image is to be mounted writable a second time.
    /// </summary>
    public class MultipleConcurrentWritableMountsException : Exception
    {
        public MultipleConcurrentWritableMountsException(string message)
            : base(message)
        {
        }
    }
}
