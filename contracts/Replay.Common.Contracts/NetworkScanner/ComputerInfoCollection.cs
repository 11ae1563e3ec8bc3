using System.Collections.Generic;

namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// The computers a network scan found.
    /// </summary>
    public class ComputerInfoCollection : List<ComputerInfo>
    {
    }
}
