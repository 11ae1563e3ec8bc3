/*
 * Pairs the outcome of a service start or stop with a ServerError.
 */
using WCFClientBase;

namespace Replay.Common.Contracts.Sql
{
    public class SqlInteractionResult
    {
        public SqlInteractionAction InteractionAction { get; set; }

        public ServerError Error { get; set; }
    }
}
