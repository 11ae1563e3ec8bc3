namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using Replay.Common.Implementation.Virtualization.ESXi.Configuring;

    /// <summary>
    /// Esx server connection factory.
    /// </summary>
    public interface IEsxConnectionFactory
    {
        /// <summary>
        /// Creates the esx connection.
        /// </summary>
        /// <param name="vimServiceFactory">The vim service factory.</param>
        /// <param name="svcRefName">Service reference name.</param>
        /// <param name="esxConnectionConfiguration">Esx connection configuration.</param>
        /// <returns>Esx connection.</returns>
        IEsxConnection Create(IVimServiceFactory vimServiceFactory, string svcRefName, EsxConnectionConfiguration esxConnectionConfiguration);
    }
}
