namespace Replay.Common.Implementation.Utilities
{
    /// <summary>Lists the files of a directory.</summary>
    public interface IDirectoryResolver
    {
        string[] GetFiles(string path, string searchPattern);
    }
}
