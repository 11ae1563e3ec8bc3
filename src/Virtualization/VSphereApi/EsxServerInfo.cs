namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;

    /// <summary>
    /// Defines the information about the ESX(i) or vCenter server. This class reflects the <see cref="VimApi.AboutInfo"/>
    /// class.
    /// </summary>
    public class EsxServerInfo
    {
        /// <summary>
        /// Gets or sets the version of the ESX(i) or vCenter server.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Gets or sets the host type of the ESX(i) or vCenter server.
        /// </summary>
        public EsxHostType HostType { get; set; }

        /// <summary>
        /// Gets or sets the name of the ESX(i) or vCenter server.
        /// </summary>
        public string Name { get; set; }
    }
}
