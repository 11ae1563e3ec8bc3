namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Represents the ESX server host type.
    /// </summary>
    public enum EsxHostType
    {
        /// <summary>
        /// Unknown host.
        /// </summary>
        Unknown,

        /// <summary>
        /// Standard ESX host.
        /// </summary>
        Esx,

        /// <summary>
        /// ESXi host.
        /// </summary>
        Esxi,

        /// <summary>
        /// VCenter.
        /// </summary>
        Vcenter
    }
}
