namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// An AWS Import/Export job to create; its manifest is written from the properties that carry
    /// the Manifest* attributes. An <see cref="ImportJobRequest"/> loads a device into a bucket,
    /// any other request exports a bucket onto a device.
    /// </summary>
    [ManifestClass(SpecialProperty = "manifestVersion", SpecialValue = "2.0")]
    public abstract class SeedJobRequest
    {
    }
}
