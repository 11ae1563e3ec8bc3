namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Errors
{
    /// <summary>
    /// The management service's error codes the code tells apart; NotExtracted stands for any other.
    /// </summary>
    public enum WindowsAzureErrorCode
    {
        None,
        NotExtracted,
        ResourceNotFound
    }
}
