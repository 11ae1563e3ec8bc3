/*
 * Wraps one BCD object from a store and reads or writes its typed elements through WMI methods.
 * Each setter fills the input parameters of the matching WMI method, invokes it and returns that
 * method's ReturnValue, or false when no result comes back. Each getter goes through
 * GetElementInternal, which calls GetElement and hands the returned element object to the reader
 * class for that element kind. The caller picks the getter, so it must match the kind of element
 * stored under the requested type.
 */
using System;
using System.Linq;
using System.Management;
using JetBrains.Annotations;
using Replay.Common.Contracts.WmiApi.BootConfiguration;
using Replay.Localization.Base.Contracts;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    [PublicAPI]
    public class BcdObject : WmiBcdObject, IBcdObject
    {
        internal BcdObject([NotNull] ManagementObject wmiObject) : base(wmiObject)
        {
        }

        internal BcdObject([NotNull] ManagementBaseObject wmiBaseObject) : base(wmiBaseObject)
        {
        }

        public string Id => WmiObject["Id"].ToString();

        /// <summary>
        /// Asks WMI for the list of element types present on this object and scans that list for
        /// the given type. A missing result or a false ReturnValue gives false.
        /// </summary>
        public bool IsElementExists(uint type)
        {
            var result = WmiObject.InvokeMethod("EnumerateElementTypes", null, null);
            if (result != null && (bool) result["ReturnValue"])
            {
                var types = result["Types"] as uint[];
                return types.Any(x => x == type);
            }

            return false;
        }

        public bool SetString(StringElementType type, string value)
        {
            // The parameter object comes from the method's WMI definition, so the names set below
            // must match that method's input parameters.
            var inParams = WmiObject.GetMethodParameters("SetStringElement");
            inParams["Type"] = type;
            inParams["String"] = value;

            var outputResult = WmiObject.InvokeMethod("SetStringElement", inParams, null);
            if (outputResult == null)
                return false;

            // ReturnValue is the WMI method's own success flag. False means the call ran but did
            // not succeed.
            return (bool) outputResult["ReturnValue"];
        }

        public IBcdStringElement GetString(StringElementType type)
        {
            // The element comes back as a plain WMI object, and BcdStringElement reads its String
            // property only when asked.
            var inParams = GetElementInternal(type);
            return new BcdStringElement(inParams);
        }

        public bool SetBoolean(BooleanElementType type, bool value)
        {
            var inParams = WmiObject.GetMethodParameters("SetBooleanElement");
            inParams["Type"] = type;
            inParams["Boolean"] = value;

            var outputResult = WmiObject.InvokeMethod("SetBooleanElement", inParams, null);
            if (outputResult == null)
                return false;

            return (bool) outputResult["ReturnValue"];
        }

        public IBcdBoolElement GetBoolean(BooleanElementType type)
        {
            // This is the same lookup as GetString. Only the wrapper class differs, and the
            // wrapper decides which value property is read.
            ManagementBaseObject managementBaseObject = GetElementInternal(type);
            return new BcdBoolElement(managementBaseObject);
        }

        public IBcdElement GetElement(ObjectElementType elementType)
        {
            ManagementBaseObject managementBaseObject = GetElementInternal(elementType);
            // The base wrapper exposes only Type, ObjectId and Id, with no value reader.
            return new BcdElement(managementBaseObject);
        }

        public bool SetFileDevice([NotNull] DeviceElementType type, BcdDeviceType deviceType,
            [NotNull] string path, string additionalOptions,
            BcdDeviceType parentDeviceType, string parentPath, string parentAdditionalOptions)
        {
            // The device and its parent are described in one call. GetFileDevice reads the same
            // pair back from the nested Device and Parent objects.
            var inParams = WmiObject.GetMethodParameters("SetFileDeviceElement");
            inParams["Type"] = type;
            inParams["DeviceType"] = deviceType;
            inParams["Path"] = path;
            inParams["AdditionalOptions"] = additionalOptions;
            inParams["ParentDeviceType"] = parentDeviceType;
            inParams["ParentPath"] = parentPath;
            inParams["ParentAdditionalOptions"] = parentAdditionalOptions;

            var outputResult = WmiObject.InvokeMethod("SetFileDeviceElement", inParams, null);
            if (outputResult == null)
                return false;

            return (bool) outputResult["ReturnValue"];
        }

        public IBcdFileDeviceElement GetFileDevice(DeviceElementType type)
        {
            ManagementBaseObject managementBaseObject = GetElementInternal(type);
            return new BcdFileDeviceElement(managementBaseObject);
        }

        public bool SetPartitionDevice(DeviceElementType type, BcdDeviceType deviceType,
            [NotNull] string path, string additionalOptions)
        {
            var inParams = WmiObject.GetMethodParameters("SetPartitionDeviceElement");
            // Unlike SetFileDevice, no parent is given here; only the type, device type, path and
            // options are sent.
            inParams["DeviceType"] = deviceType;
            inParams["Path"] = path;
            inParams["Type"] = type;
            inParams["AdditionalOptions"] = additionalOptions;

            var outputResult = WmiObject.InvokeMethod("SetPartitionDeviceElement", inParams, null);
            if (outputResult == null)
                return false;

            return (bool) outputResult["ReturnValue"];
        }

        public IBcdPartitionDeviceElement GetPartitionDevice(DeviceElementType type)
        {
            ManagementBaseObject managementBaseObject = GetElementInternal(type);
            return new BcdPartitionDeviceElement(managementBaseObject);
        }

        public bool SetObjectList(ObjectListElementType type, string[] guids)
        {
            var inParams = WmiObject.GetMethodParameters("SetObjectListElement");
            // The ids are sent as one string array, and GetObjectList reads the same array back
            // from the Ids property.
            inParams["Ids"] = guids;
            inParams["Type"] = type;
            var outputResult = WmiObject.InvokeMethod("SetObjectListElement", inParams, null);
            if (outputResult == null)
                return false;

            return (bool) outputResult["ReturnValue"];
        }

        public IBcdObjectListElement GetObjectList(ObjectListElementType type)
        {
            ManagementBaseObject managementBaseObject = GetElementInternal(type);
            return new BcdObjectListElement(managementBaseObject);
        }

        public bool SetInteger(IntegerElementType type, int value)
        {
            var inParams = WmiObject.GetMethodParameters("SetIntegerElement");
            inParams["Type"] = type;
            // The int is assigned as is, while the reader, BcdIntegerElement, unboxes the stored
            // value as ulong.
            inParams["Integer"] = value;

            var outputResult = WmiObject.InvokeMethod("SetIntegerElement", inParams, null);
            if (outputResult == null)
                return false;

            return (bool) outputResult["ReturnValue"];
        }

        public IBcdIntegerElement GetInteger(IntegerElementType type)
        {
            ManagementBaseObject managementBaseObject = GetElementInternal(type);
            return new BcdIntegerElement(managementBaseObject);
        }

        public bool SetQualifiedPartitionDeviceElement(
            DeviceElementType deviceElementType,
            Contracts.Storage.PartitionStyle partitionStyle,
            string diskGuid,
            string partitionGuid)
        {
            // Any other enum value, including an undefined number cast to the enum, throws
            // ArgumentException before WMI is called, so no other style reaches the conversion
            // below.
            if (partitionStyle != Contracts.Storage.PartitionStyle.Gpt &&
                partitionStyle != Contracts.Storage.PartitionStyle.Mbr)
            {
                var errorMessage = SafeFormatter.Format(
                    WmiApiLocalization.Culture,
                    WmiApiLocalization.InvalidPartitionStyleSpecifiedError,
                    partitionStyle);

                throw new ArgumentException(errorMessage);
            }

            var inputResult = WmiObject.GetMethodParameters("SetQualifiedPartitionDeviceElement");
            inputResult["Type"] = deviceElementType;
            // The disk signature and partition identifier are passed on as the caller's strings,
            // unchanged.
            inputResult["DiskSignature"] = diskGuid;
            inputResult["PartitionIdentifier"] = partitionGuid;
            // Example: Mbr (1 in the enum) is sent as 0 and Gpt (2) as 1, the store's MBR 0 and GPT 1.
            inputResult["PartitionStyle"] = (int) partitionStyle - 1; // PartitionStyle is 1-based.

            var outputResult = WmiObject.InvokeMethod("SetQualifiedPartitionDeviceElement", inputResult, null);
            if (outputResult == null)
                return false;

            return (bool) outputResult["ReturnValue"];
        }

        /// <summary>
        /// This is the shared lookup for every typed getter, and the generic parameter lets each
        /// element-type enum be passed as Type. It returns the Element object on success. It
        /// returns null when no result comes back, when ReturnValue is false, or when Element is
        /// not a ManagementBaseObject.
        /// </summary>
        private ManagementBaseObject GetElementInternal<T>(T type)
        {
            var inParams = WmiObject.GetMethodParameters("GetElement");
            inParams["Type"] = type;
            var outParams = WmiObject.InvokeMethod("GetElement", inParams, null);
            if (outParams != null && (bool) outParams["ReturnValue"])
            {
                return outParams["Element"] as ManagementBaseObject;
            }

            return null;
        }
    }
}
