/*
 * Whether a job loads a device into a bucket or exports one.
 */
namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    public enum SeedJobType
    {
        Import,
        Export
    }
}
