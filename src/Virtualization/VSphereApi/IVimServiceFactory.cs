namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// VIM service  factory.
    /// </summary>
    public interface IVimServiceFactory
    {
        /// <summary>
        /// Creates the VIM service.
        /// </summary>
        VimApi.VimService Create();
    }
}
