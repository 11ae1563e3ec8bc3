using System.Text;

namespace Replay.Common.Contracts.Utilities.StatusWriter
{
    /// <summary>
    /// Makes status writers that append status lines to output and error lines to error.
    /// </summary>
    public interface IStatusWriterFactory
    {
        IStatusWriter Create(StringBuilder output, StringBuilder error);
    }
}
