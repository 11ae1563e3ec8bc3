namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Server product lines supported by replay discovery agent.
    /// </summary>
    public enum EsxServerProductLine
    {
        /// <summary>
        /// Unknown product line.
        /// </summary>
        Unknown,

        /// <summary>
        /// Standard ESX product line.
        /// </summary>
        Esx,

        /// <summary>
        /// ESXi product line.
        /// </summary>
        Esxi
    }
}
