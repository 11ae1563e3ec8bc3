using System;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A message of the imaging engine while an image is applied; Progress is a percentage.
    /// </summary>
    public class WimProgressEventArgs : EventArgs
    {
        public bool IsProgressMessage { get; set; }

        public ushort Progress { get; set; }
    }
}
