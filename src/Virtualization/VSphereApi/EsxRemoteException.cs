/*
 * Wraps a vSphere method failure as a vCenter exception that keeps the returned MethodFault with
 * the message, and carries that fault through runtime serialization.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
	[Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "Only message with method fault information")]
    public class EsxRemoteException : Contracts.Virtualization.VcenterException
    {
        public EsxRemoteException(string message, MethodFault methodFault): base(message)
        {
            MethodFault = methodFault;
        }

        protected EsxRemoteException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads back the fault that GetObjectData stored, so the "MethodFault" key must match
            // in both places.
            MethodFault = (MethodFault)info.GetValue("MethodFault", typeof(MethodFault));
        }

        public MethodFault MethodFault { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call comes first so the message and other inherited state are serialized
            // with the fault.
            base.GetObjectData(info, context);
            info.AddValue("MethodFault", MethodFault);
        }
    }
}
