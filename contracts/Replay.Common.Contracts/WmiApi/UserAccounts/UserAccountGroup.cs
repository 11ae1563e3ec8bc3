namespace Replay.Common.Contracts.WmiApi.UserAccounts
{
    /// <summary>
    /// A Win32_Group row.
    /// </summary>
    public class UserAccountGroup
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Status { get; set; }

        public string Sid { get; set; }
    }
}
