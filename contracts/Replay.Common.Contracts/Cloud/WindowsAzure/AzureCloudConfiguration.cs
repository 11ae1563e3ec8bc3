/*
 * An Azure-specific cloud configuration; it adds nothing to its base type.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class AzureCloudConfiguration : CloudConfiguration
    {
    }
}
