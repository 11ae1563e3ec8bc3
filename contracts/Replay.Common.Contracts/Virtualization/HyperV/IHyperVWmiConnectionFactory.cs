/*
 * Opens an IHyperVWmiConnection to a host, given credentials and a HyperVVersion.
 */
namespace Replay.Common.Contracts.Virtualization.HyperV
{
    public interface IHyperVWmiConnectionFactory
    {
        IHyperVWmiConnection Create(string hyperVServerAddress, string userName, string password, HyperVVersion version);
    }
}
