/*
 * Base type for the BCD store and object wrappers, holding the ManagementObject on which WMI
 * methods are invoked. When given only a ManagementBaseObject, such as a method's output, it
 * creates a fresh instance of the same WMI class in root\wmi. It then copies every property value
 * across, so callers always get a ManagementObject with the same values.
 */
using System.Management;
using JetBrains.Annotations;
using Replay.Common.Contracts.WmiApi.BootConfiguration;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class WmiBcdObject : IWmiBcdObject
    {
        internal WmiBcdObject([NotNull] ManagementObject wmiObject)
        {
            WmiObject = wmiObject;
        }

        internal WmiBcdObject([NotNull] ManagementBaseObject wmiBaseObject)
        {
            WmiObject = CreateWmiBcdObject(wmiBaseObject);
        }

        public ManagementObject WmiObject { get; private set; }

        private static ManagementObject CreateWmiBcdObject(ManagementBaseObject managementBaseObject)
        {
            // The system property __CLASS names the source object's WMI class, so the new instance
            // is created from that same class.
            string bcdObjectClassName = managementBaseObject.SystemProperties["__CLASS"].Value.ToString();

            using (var managementClass = new ManagementClass(
                WmiManagementScope,
                new ManagementPath(bcdObjectClassName),
                null))
            {
                var managementObject = managementClass.CreateInstance();

                foreach (PropertyData property in managementBaseObject.Properties)
                {
                    managementObject[property.Name] = property.Value;
                }

                return managementObject;
            }
        }

        private static readonly ManagementScope WmiManagementScope = new ManagementScope(@"root\wmi");
    }
}
