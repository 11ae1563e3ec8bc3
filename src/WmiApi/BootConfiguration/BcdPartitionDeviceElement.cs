/*
 * Reads a partition device element from its nested Device object. It works like the file device
 * reader but has no parent device.
 */
using System.Linq;
using System.Management;
using Replay.Common.Contracts.WmiApi.BootConfiguration;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class BcdPartitionDeviceElement : BcdElement, IBcdPartitionDeviceElement
    {
        internal BcdPartitionDeviceElement(ManagementBaseObject wmiBaseObject) : base(wmiBaseObject)
        {
        }

        public string AdditionalOptions => Device["AdditionalOptions"].ToString();
        public BcdDeviceType DeviceType => (BcdDeviceType) (uint) Device["DeviceType"];

        public string Path
        {
            get
            {
                // The property list is searched first, so a Device object without a Path property
                // makes the getter return null.
                if (Device.Properties.Cast<PropertyData>().Any(x => x.Name == "Path"))
                    return Device["Path"].ToString();

                return null;
            }
        }

        internal ManagementBaseObject Device => WmiProperties["Device"] as ManagementBaseObject;
    }
}
