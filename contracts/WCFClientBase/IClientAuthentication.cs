using System.Net;

namespace WCFClientBase
{
    /// <summary>
    /// A generated REST client whose requests can carry given credentials.
    /// </summary>
    public interface IClientAuthentication
    {
        void UseSpecificCredentials(NetworkCredential credential);
    }
}
