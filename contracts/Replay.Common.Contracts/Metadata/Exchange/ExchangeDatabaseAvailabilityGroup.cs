using System.Collections.ObjectModel;
using WCFClientBase;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// An Exchange database availability group, described like a server, with its member servers.
    /// ErrorDetails holds what stopped it being read.
    /// </summary>
    public class ExchangeDatabaseAvailabilityGroup : ExchangeServer
    {
        public string FileShareWitness { get; set; }

        public string FileShareWitnessDirectory { get; set; }

        public Collection<ExchangeServer> ExchangeServers { get; } = new Collection<ExchangeServer>();

        public ServerError ErrorDetails { get; set; }
    }
}
