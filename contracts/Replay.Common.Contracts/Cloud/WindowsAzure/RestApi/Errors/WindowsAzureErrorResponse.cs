/*
 * An error the management service returned: its recognised code and its message.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Errors
{
    public class WindowsAzureErrorResponse
    {
        public WindowsAzureErrorCode ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
