namespace Replay.Common.Contracts.WmiApi.Share
{
    /// <summary>
    /// A Win32_ServerConnection row: a user connected to a share.
    /// </summary>
    public class ShareConnection
    {
        public string ShareName { get; set; }

        public string UserName { get; set; }
    }
}
