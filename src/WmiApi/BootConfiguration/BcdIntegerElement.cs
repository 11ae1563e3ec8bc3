/*
 * Reads the integer value of a BCD element. The "Integer" property is unboxed directly to ulong,
 * so it must arrive as a boxed ulong.
 */
using System.Management;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class BcdIntegerElement : BcdElement, Contracts.WmiApi.BootConfiguration.IBcdIntegerElement
    {
        internal BcdIntegerElement(ManagementBaseObject wmiBaseObject) : base(wmiBaseObject)
        {
        }

        public ulong IntegerValue => (ulong) WmiProperties["Integer"];
    }
}
