namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// A full-text catalog's root folder (resolved to the underlying volume), the folder to show
    /// and its volume.
    /// </summary>
    public class FullTextCatalog
    {
        public string Location { get; set; }

        public string DisplayLocation { get; set; }

        public Storage.VolumeName LocationVolume { get; set; }
    }
}
