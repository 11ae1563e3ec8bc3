/*
 * Amazon's transfer settings; it adds nothing to the shared ones.
 */
namespace Replay.Common.Contracts.Cloud.Amazon
{
    public class AmazonCloudConfiguration : CloudConfiguration
    {
    }
}
