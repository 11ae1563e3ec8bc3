namespace Replay.Common.Contracts.WmiApi.UserAccounts
{
    /// <summary>
    /// A Win32_UserAccount row.
    /// </summary>
    public class UserAccount
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Domain { get; set; }

        public bool IsLocalAccount { get; set; }

        public string Status { get; set; }
    }
}
