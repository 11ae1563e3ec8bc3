/*
 * Carries the source path, destination path and any exception of a file copy operation as event
 * data.
 */
namespace Replay.Common.Implementation.Utilities
{
    using System;

    public class CopyOperationEventArgs : EventArgs
    {
        public string SourceFile { get; set; }
        public string DestinationFile { get; set; }
        public Exception Exception { get; set; }
    }
}
