using Replay.Common.Contracts.Cloud.Credentials;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    public interface IEC2ServerFactory
    {
        IEC2Server Create(EC2BasicLocation basicLocation, AmazonCredentials credentials);

        /// <summary>Whether EC2 accepts the credentials in the location's region.</summary>
        bool Ping(EC2BasicLocation basicLocation, AmazonCredentials credentials);
    }
}
