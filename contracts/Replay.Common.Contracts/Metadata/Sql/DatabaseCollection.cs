/*
 * A named list type for an instance's databases; it adds nothing to Collection.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Sql
{
    public class DatabaseCollection : Collection<Database>
    {
    }
}
