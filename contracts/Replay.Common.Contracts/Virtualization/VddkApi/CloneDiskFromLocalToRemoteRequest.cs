/*
 * A serializable request to copy a local disk to a path on the server. The constructor turns the
 * disk library's native connect and create parameters into their data-contract counterparts, so
 * the whole request can be sent to another process.
 */
using System.Runtime.Serialization;
using NativeConnectParameters = Replay.Common.VddkApi.Contracts.NativeTypes.ConnectParameters;
using NativeCreateParameters = Replay.Common.VddkApi.Contracts.NativeTypes.CreateParameters;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// A local disk to copy to a path on the server, created with the parameters given, over the
    /// transport named.
    /// </summary>
    [DataContract]
    public class CloneDiskFromLocalToRemoteRequest
    {
        public CloneDiskFromLocalToRemoteRequest(string remoteTargetPath, string localSourcePath,
            NativeConnectParameters connectParameters, NativeCreateParameters createParameters, string transport)
        {
            RemoteTargetPath = remoteTargetPath;
            LocalSourcePath = localSourcePath;
            // The native connect parameters are copied field by field, including the user name and
            // password from Credentials.UID.
            ConnectParameters = new ConnectParameters(connectParameters);
            // The connection handle is set to 0; this request carries the full connect parameters
            // instead of a handle.
            CreateParameters = new CreateParameters(createParameters, 0);
            Transport = transport;
        }

        [DataMember]
        public string RemoteTargetPath { get; set; }

        [DataMember]
        public string LocalSourcePath { get; set; }

        [DataMember]
        public ConnectParameters ConnectParameters { get; set; }

        [DataMember]
        public CreateParameters CreateParameters { get; set; }

        [DataMember]
        public string Transport { get; set; }
    }
}
