using WCFClientBase;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// The outcome of starting or stopping an Oracle service.
    /// </summary>
    public class OracleInteractionResult
    {
        public OracleInteractionAction InteractionAction { get; set; }

        public ServerError Error { get; set; }
    }
}
