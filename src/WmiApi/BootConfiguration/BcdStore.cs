/*
 * Wraps an opened BCD store and opens, creates or deletes the objects in it through WMI methods
 * called on the store instance. Opened and created objects come back as plain WMI objects. They
 * are wrapped in BcdObject, which copies each one into a new instance of the same class.
 */
using System;
using System.Management;
using JetBrains.Annotations;
using Replay.Common.Contracts.WmiApi.BootConfiguration;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    [PublicAPI]
    public class BcdStore : WmiBcdObject, IBcdStore
    {
        internal BcdStore([NotNull] ManagementObject wmiObject) : base(wmiObject)
        {
        }

        internal BcdStore([NotNull] ManagementBaseObject wmiBaseObject) : base(wmiBaseObject)
        {
        }

        public IBcdObject OpenObject([NotNull] string objectId)
        {
            var inParams = WmiObject.GetMethodParameters("OpenObject");
            inParams["Id"] = objectId;
            var outParams = WmiObject.InvokeMethod("OpenObject", inParams, null);
            // OpenObject and CreateObject both return null instead of throwing when WMI gives no
            // result or ReturnValue is false.
            if (outParams != null && (bool) outParams["ReturnValue"])
            {
                return new BcdObject(outParams["Object"] as ManagementBaseObject);
            }

            return null;
        }

        public IBcdObject CreateObject(BcdObjectType objectType, string guid = null)
        {
            // When no id is given, a new GUID is generated in its default hyphenated text form and
            // wrapped in braces.
            guid = guid ?? "{" + Guid.NewGuid() + "}";
            var inParams = WmiObject.GetMethodParameters("CreateObject");
            inParams["Id"] = guid;
            inParams["Type"] = objectType;
            var outParams = WmiObject.InvokeMethod("CreateObject", inParams, null);
            if (outParams != null && (bool) outParams["ReturnValue"])
            {
                return new BcdObject(outParams["Object"] as ManagementBaseObject);
            }

            return null;
        }

        public void DeleteObject(string objectId)
        {
            var inParams = WmiObject.GetMethodParameters("DeleteObject");
            inParams["Id"] = objectId;
            // The method's result is not read, and the call returns nothing in either case.
            WmiObject.InvokeMethod("DeleteObject", inParams, null);
        }
    }
}
