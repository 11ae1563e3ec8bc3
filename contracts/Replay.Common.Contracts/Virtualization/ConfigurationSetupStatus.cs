using System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Whether a virtual machine was set up from the configuration files it was given, and why not.
    /// </summary>
    public class ConfigurationSetupStatus
    {
        public bool ConfigurationProvided { get; set; }

        public Exception FailureReason { get; set; }
    }
}
