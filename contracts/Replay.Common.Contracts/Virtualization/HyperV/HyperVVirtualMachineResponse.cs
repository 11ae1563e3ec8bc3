/*
 * The agent's answer to a HyperVVirtualMachineRequest: the session id, whether the machine was
 * newly created rather than found, and the existing machine's location and name.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    [DataContract]
    public class HyperVVirtualMachineResponse
    {
        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public bool NewlyCreated { get; set; }

        [DataMember]
        public HyperVRemoteVirtualMachineSettings RemoteVirtualMachineSettings { get; set; }
    }
}
