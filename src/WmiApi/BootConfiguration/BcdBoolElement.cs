/*
 * Reads the boolean value of a BCD element from the WMI "Boolean" property by a direct cast, so
 * that property must hold a bool.
 */
using System.Management;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class BcdBoolElement : BcdElement, Contracts.WmiApi.BootConfiguration.IBcdBoolElement
    {
        internal BcdBoolElement(ManagementBaseObject wmiBaseObject) : base(wmiBaseObject)
        {
        }

        public bool BooleanValue => (bool) WmiProperties["Boolean"];
    }
}
