/*
 * Keeps the vCenter managed-IP settings of a host and picks the managing server's address from
 * them. SetProperty stores the three advanced-setting values, matched by the property paths held
 * in the constants. ManagementServerAddress later chooses among these values in a fixed priority
 * order.
 */
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxVirtualCenterSettings : EsxObjectBase
    {
        /// <summary>
        /// These property paths are matched exactly in SetProperty, so they must equal the names
        /// carried by the incoming property updates.
        /// </summary>
        public const string ManagedAddressName = @"setting[""VirtualCenter.ManagedIP""].value";
        public const string AutoManagedIPv4AddressName = @"setting[""VirtualCenter.AutoManagedIPV4""].value";
        public const string AutoManagedIPv6AddressName = @"setting[""VirtualCenter.AutoManagedIPV6""].value";

        public EsxVirtualCenterSettings(ManagedObjectReference mor) : base(mor)
        {
        }

        public string ManagementServerAddress
        {
            get
            {
                var managed = ManagedIPAddress;
                var autoManaged4 = AutoManagedIPv4Address;
                var autoManaged6 = AutoManagedIPv6Address;
                // The priority is the explicit managed IP, then the auto IPv4 value, then the auto
                // IPv6 value. For example, if the managed value is null and both auto values are
                // set, the IPv4 value is returned.
                if (!string.IsNullOrEmpty(managed))
                {
                    return managed;
                }
                if (!string.IsNullOrEmpty(autoManaged4))
                {
                    return autoManaged4;
                }
                if (!string.IsNullOrEmpty(autoManaged6))
                {
                    return AutoManagedIPv6Address;
                }
                // Returns an empty string, never null, when none of the three values is set.
                return string.Empty;
            }
        }

        private string ManagedIPAddress { get; set; }

        private string AutoManagedIPv4Address { get; set; }

        private string AutoManagedIPv6Address { get; set; }

        internal override void SetProperty(string name, object value)
        {
            // The base handling runs for every name, including the three settings handled below.
            base.SetProperty(name, value);
            // A non-string value becomes null, which the getter treats the same as an unset
            // setting.
            var stringValue = value as string;
            switch (name)
            {
                case ManagedAddressName:
                    ManagedIPAddress = stringValue;
                    break;
                case AutoManagedIPv4AddressName:
                    AutoManagedIPv4Address = stringValue;
                    break;
                case AutoManagedIPv6AddressName:
                    AutoManagedIPv6Address = stringValue;
                    break;
            }
        }
    }
}
