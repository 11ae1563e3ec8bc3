/*
 * Executes GET or POST requests against REST API URIs; the POST body is optional XML and null by
 * default.
 */
using System;
using System.Xml.Linq;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    public interface IWindowsAzureRestApiRequestExecutor
    {
        WindowsAzureRestApiResponse ExecuteGetRequest(Uri requestUri);

        WindowsAzureRestApiResponse ExecutePostRequest(Uri requestUri, XDocument xmlRequestBody = null);
    }
}
