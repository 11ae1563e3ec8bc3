/*
 * Holds the text outcome of one REST call. The executor fills either XmlResponseContent or Error.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    public sealed class WindowsAzureRestApiResponse
    {
        public string Status { get; set; }
        public string XmlResponseContent { get; set; }
        public string Error { get; set; }
    }
}
