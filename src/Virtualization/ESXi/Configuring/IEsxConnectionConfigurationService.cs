namespace Replay.Common.Implementation.Virtualization.ESXi.Configuring
{
    /// <summary>
    /// The ESX connection timeouts from the host's settings.
    /// </summary>
    public interface IEsxConnectionConfigurationService
    {
        EsxConnectionConfiguration ReadConfiguration();
    }
}
