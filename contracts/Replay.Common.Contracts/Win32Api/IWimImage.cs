using System;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// One image loaded from a .wim file.
    /// </summary>
    public interface IWimImage : IWimObject
    {
        event EventHandler<WimProgressEventArgs> ProgressChanged;

        int ImageIndex { get; }

        IWimFile WimFile { get; }

        void ApplyVolume(string targetPath);

        WimMetadata ReadMetadata();

        void Cancel();
    }
}
