using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using Microsoft.Http;
using Newtonsoft.Json;
using Replay.Common.Contracts.NetVaultClient;
using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Common.Implementation.NetVaultClient.Core;
using Replay.Logging;

namespace Replay.Common.Implementation.NetVaultClient
{
    /// <summary>
    /// The transport the other pieces call: each call is one JSON-RPC 2.0 request posted to Uri,
    /// with the client's Id as the request id. The first query logs on; the session cookie it gets
    /// goes with every later request.
    /// </summary>
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// A query answers with the objects it found in "Objects"; the request is sent at once,
        /// even when the caller does not read the objects.
        /// </summary>
        private IEnumerable<T> QueryData<T>(string method, object query)
        {
            if (string.IsNullOrEmpty(_sessionCookie))
            {
                Logon();
            }

            var response = SendRequest<FetchQueryResponse<T>>(query, method);
            return response == null || response.Objects == null ? Enumerable.Empty<T>() : response.Objects;
        }

        /// <summary>
        /// The first object of the answer, or the default when the answer holds none.
        /// </summary>
        private T QuerySingle<T>(string method, object query)
        {
            return QueryData<T>(method, query).FirstOrDefault();
        }

        /// <summary>
        /// Returns the "result" of the answer. An "error" answer throws: AccessDenied, like an HTTP
        /// 401 or 403, as <see cref="UnauthorizedAccessException"/>, any other as
        /// <see cref="NetVaultException"/>.
        /// </summary>
        private T SendRequest<T>(object parameters, string method)
        {
            var request = new NetVaultRequest(method, Id) { Params = parameters };
            _logger.Trace("Sending NetVault request {0} (id: {1})", method, Id);

            using (var content = HttpContent.Create(JsonConvert.SerializeObject(request)))
            using (var response = _client.Send(HttpMethod.POST, Uri, content))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new UnauthorizedAccessException(string.Format(CultureInfo.InvariantCulture,
                        "NetVault request {0} was refused: HTTP {1}", method, (int)response.StatusCode));
                }

                var body = response.Content.ReadAsString();
                var answer = string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<NetVaultResponse<T>>(body);
                if (answer != null && answer.Error != null)
                {
                    var message = string.Format(CultureInfo.InvariantCulture, "NetVault request {0} failed: {1} ({2})",
                        method, answer.Error.Message, (int)answer.Error.Code);
                    if (answer.Error.Code == ResultCodes.AccessDenied)
                    {
                        throw new UnauthorizedAccessException(message);
                    }

                    throw new NetVaultException(answer.Error.Code, message);
                }

                if (answer == null || (int)response.StatusCode >= 300)
                {
                    throw new NetVaultException(ResultCodes.InternalError, string.Format(CultureInfo.InvariantCulture,
                        "NetVault request {0} got no answer: HTTP {1}", method, (int)response.StatusCode));
                }

                return answer.Result;
            }
        }

        /// <summary>
        /// Drives of the devices; a null machine or path leaves that condition off the filter.
        /// </summary>
        private IEnumerable<DriveInfo> GetDriveInfoInternal(string machine, string path)
        {
            dynamic filter = new ExpandoObject();
            filter.classname = "NVBUDeviceDrive";
            filter.updates = "none";

            var conditions = new List<string>();
            if (machine != null)
            {
                conditions.Add(string.Format(CultureInfo.InvariantCulture, "%DriveMachine = \"{0}\"", machine));
            }

            if (path != null)
            {
                conditions.Add(string.Format(CultureInfo.InvariantCulture, "%DriveName = \"{0}\"", path));
            }

            if (conditions.Count > 0)
            {
                filter.filter = "(" + string.Join(" AND ", conditions) + ")";
            }

            return QueryData<DriveInfo>("Get", filter);
        }

        /// <summary>
        /// Sets ParentNode through a browsed tree; a tree with no nodes is left as it is.
        /// </summary>
        private void LinkNodes(Tree tree)
        {
            if (tree != null)
            {
                tree.LinkNodes();
            }
        }
    }
}
