/*
 * String, boolean, file device, partition device, object list and integer elements each have a Set
 * and Get pair keyed by their own element-type enum, so a string element type cannot be passed to
 * SetBoolean. Set methods report success as a bool, and Get methods return the matching element
 * interface. GetElement and SetQualifiedPartitionDeviceElement have no partner, and
 * IsElementExists takes a raw uint type.
 */
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// A BCD object: reads and writes its elements.
    /// </summary>
    public interface IBcdObject : IWmiBcdObject
    {
        string Id { get; }

        bool IsElementExists(uint type);

        bool SetString(StringElementType type, string value);

        IBcdStringElement GetString(StringElementType type);

        bool SetBoolean(BooleanElementType type, bool value);

        IBcdBoolElement GetBoolean(BooleanElementType type);

        IBcdElement GetElement(ObjectElementType elementType);

        bool SetFileDevice(DeviceElementType type, BcdDeviceType deviceType, string path, string additionalOptions,
            BcdDeviceType parentDeviceType, string parentPath, string parentAdditionalOptions);

        IBcdFileDeviceElement GetFileDevice(DeviceElementType type);

        bool SetPartitionDevice(DeviceElementType type, BcdDeviceType deviceType, string path, string additionalOptions);

        IBcdPartitionDeviceElement GetPartitionDevice(DeviceElementType type);

        bool SetObjectList(ObjectListElementType type, string[] guids);

        IBcdObjectListElement GetObjectList(ObjectListElementType type);

        bool SetInteger(IntegerElementType type, int value);

        IBcdIntegerElement GetInteger(IntegerElementType type);

        /// <summary>
        /// Identifies the disk and the partition by GUID strings plus the partition style, not by
        /// the path that SetPartitionDevice takes.
        /// </summary>
        bool SetQualifiedPartitionDeviceElement(DeviceElementType deviceElementType, PartitionStyle partitionStyle, string diskGuid, string partitionGuid);
    }
}
