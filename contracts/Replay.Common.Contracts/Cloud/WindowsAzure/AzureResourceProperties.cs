namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    /// <summary>
    /// Where a cloud service stands: its location and the resource group it was created for.
    /// </summary>
    public class AzureResourceProperties
    {
        public string Location { get; set; }

        public string ResourceGroup { get; set; }
    }
}
