namespace Replay.Common.Contracts.Virtualization.VSphereApi
{
    /// <summary>
    /// A host's runtime.connectionState as vSphere names it.
    /// </summary>
    public enum EsxHostSystemConnectionState
    {
        connected,
        notResponding,
        disconnected
    }
}
