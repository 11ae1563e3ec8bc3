using System;

namespace Replay.Common.Contracts.WmiApi.Share
{
    /// <summary>
    /// A Win32_Share row.
    /// </summary>
    public class ShareFolder
    {
        public uint AccessMask { get; set; }

        public bool AllowMaximum { get; set; }

        public string Caption { get; set; }

        public string Description { get; set; }

        public DateTime InstallDate { get; set; }

        public uint MaximumAllowed { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public string Status { get; set; }

        public ShareType ShareType { get; set; }
    }
}
