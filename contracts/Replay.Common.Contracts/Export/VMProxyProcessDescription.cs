using System;

namespace Replay.Common.Contracts.Export
{
    /// <summary>
    /// Which job a VMware proxy process serves: its kind and id name the process's executable copy
    /// (VMProxy_&lt;job type&gt;_&lt;first segment of the id&gt;).
    /// </summary>
    public class VMProxyProcessDescription
    {
        public Guid Id { get; set; }

        public string ProcessJobType { get; set; }
    }
}
