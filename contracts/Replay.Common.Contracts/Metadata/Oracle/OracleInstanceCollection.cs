/*
 * Holds instances, either starting empty or wrapping a given list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of OracleInstance.
    /// </summary>
    public class OracleInstanceCollection : Collection<OracleInstance>
    {
        public OracleInstanceCollection()
        {
        }

        /// <summary>
        /// Wraps the list without copying, so changes to either show in both.
        /// </summary>
        public OracleInstanceCollection(IList<OracleInstance> list)
            : base(list)
        {
        }
    }
}
