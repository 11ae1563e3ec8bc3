/*
 * Reads a file device element through the element's nested "Device" object and the "Parent" object
 * nested inside it. Each of these gives a device type, additional options and an optional path.
 */
using System.Linq;
using System.Management;
using Replay.Common.Contracts.WmiApi.BootConfiguration;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class BcdFileDeviceElement : BcdElement, IBcdFileDeviceElement
    {
        internal BcdFileDeviceElement(ManagementBaseObject wmiBaseObject) : base(wmiBaseObject)
        {
        }

        public string AdditionalOptions => Device["AdditionalOptions"].ToString();
        public BcdDeviceType DeviceType => (BcdDeviceType) (uint) Device["DeviceType"];

        public string Path
        {
            get
            {
                // The property list is searched first so that a Device object without a Path
                // property gives null instead of failing in the indexer.
                if (Device.Properties.Cast<PropertyData>().Any(x => x.Name == "Path"))
                    return Device["Path"].ToString();

                return null;
            }
        }

        public string ParentAdditionalOptions => Parent["AdditionalOptions"].ToString();
        public BcdDeviceType ParentDeviceType => (BcdDeviceType) (uint) Parent["DeviceType"];

        public string ParentPath
        {
            get
            {
                if (Parent.Properties.Cast<PropertyData>().Any(x => x.Name == "Path"))
                    return Parent["Path"].ToString();

                return null;
            }
        }

        /// <summary>
        /// Parent is reached through Device, so both getters re-read the WMI data on every access.
        /// </summary>
        internal ManagementBaseObject Parent => Device["Parent"] as ManagementBaseObject;
        internal ManagementBaseObject Device => WmiProperties["Device"] as ManagementBaseObject;
    }
}
