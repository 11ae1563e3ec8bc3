namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// A job that loads a shipped device into a bucket.
    /// </summary>
    public class ImportJobRequest : SeedJobRequest
    {
    }
}
