/*
 * Holds machines as a list, built by copying a given sequence.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.AD
{
    /// <summary>
    /// A list of machines.
    /// </summary>
    public class MachineInfosCollection : List<MachineInfo>
    {
        /// <summary>
        /// A null sequence throws here, as List's constructor does.
        /// </summary>
        public MachineInfosCollection(IEnumerable<MachineInfo> machines)
            : base(machines)
        {
        }
    }
}
