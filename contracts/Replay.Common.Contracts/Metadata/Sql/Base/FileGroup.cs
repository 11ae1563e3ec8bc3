/*
 * A file group of a database, with the data files in it.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    public class FileGroup
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public bool IsFileStream { get; set; }

        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        public Collection<DataFile> DataFiles { get; set; } = new Collection<DataFile>();
    }
}
