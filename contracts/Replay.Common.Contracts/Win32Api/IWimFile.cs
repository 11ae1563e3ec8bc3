/*
 * An opened .wim file whose images are loaded one at a time by index.
 */
namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// An open .wim file.
    /// </summary>
    public interface IWimFile : IWimObject
    {
        string FileName { get; }

        uint ImagesCount { get; }

        IWimImage LoadImage(int imageIndex);

        void SetTemporaryFolder(string temporaryFolder);
    }
}
