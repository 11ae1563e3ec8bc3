/*
 * Google's transfer settings; it adds nothing to the shared ones.
 */
namespace Replay.Common.Contracts.Cloud.Google
{
    public class GoogleCloudConfiguration : CloudConfiguration
    {
    }
}
