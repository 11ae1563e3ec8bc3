/*
 * A flat, serializable copy of the disk library's native connect parameters. The constructor
 * copies each field it uses into a property marked as a data member.
 */
using System.Runtime.Serialization;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// The disk library's connect parameters as they are sent to the VMware proxy process.
    /// </summary>
    [DataContract]
    public class ConnectParameters
    {
        /// <summary>
        /// The user name and password are always read from parameters.Credentials.UID, whatever
        /// CredentialType holds. CredentialType itself is copied unchanged, so the receiver can
        /// decide which credential form applies.
        /// </summary>
        public ConnectParameters(Replay.Common.VddkApi.Contracts.NativeTypes.ConnectParameters parameters)
        {
            ServerName = parameters.ServerName;
            ThumbPrint = parameters.ThumbPrint;
            VmxSpec = parameters.VmxSpec;
            Port = parameters.Port;
            CredentialType = parameters.CredentialType;
            UserName = parameters.Credentials.UID.UserName;
            Password = parameters.Credentials.UID.Password;
        }

        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public string ThumbPrint { get; set; }

        [DataMember]
        public string VmxSpec { get; set; }

        [DataMember]
        public uint Port { get; set; }

        [DataMember]
        public CredentialType CredentialType { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
