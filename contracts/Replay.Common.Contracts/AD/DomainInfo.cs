using System;

namespace Replay.Common.Contracts.AD
{
    /// <summary>
    /// The domain a machine belongs to and its domain controller.
    /// </summary>
    public class DomainInfo
    {
        public string DomainControllerAddress { get; set; }

        public string DomainControllerName { get; set; }

        public string DomainName { get; set; }

        public Guid DomainGuid { get; set; }
    }
}
