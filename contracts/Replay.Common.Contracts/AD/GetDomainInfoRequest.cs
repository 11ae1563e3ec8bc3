namespace Replay.Common.Contracts.AD
{
    /// <summary>
    /// A domain (its DNS name, NetBIOS name or a controller's address) and the account to read it with.
    /// </summary>
    public class GetDomainInfoRequest
    {
        public string DomainAddress { get; set; }

        public string UserName { get; set; }

        public string PasswordDecrypted { get; set; }
    }
}
