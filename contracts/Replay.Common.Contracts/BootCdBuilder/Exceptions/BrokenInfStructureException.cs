using System;

namespace Replay.Common.Contracts.BootCdBuilder.Exceptions
{
    /// <summary>
    /// An INF file lacks a section or a source disk that another section refers to.
    /// </summary>
    public class BrokenInfStructureException : Exception
    {
        public BrokenInfStructureException(string message)
            : base(message)
        {
        }
    }
}
