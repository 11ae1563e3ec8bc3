namespace Replay.Common.Contracts.Utilities.Zip
{
    /// <summary>
    /// Unpacks a zip archive into a folder.
    /// </summary>
    public interface IZipUnpacker
    {
        void UnpackArchive(string archivePath, string destinationDirectory);
    }
}
