using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// A cylinder/head/sector address as an MBR partition entry holds it (3 bytes): the head, the
    /// sector (bits 0-5) with bits 8-9 of the cylinder (bits 6-7), then the cylinder's low byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CylinderHeadSector
    {
        /// <summary>The highest cylinder the 10 bits hold; addresses beyond it are stored as it.</summary>
        public const ushort MaxCylinder = 1023;

        public byte Head;

        public byte SectorAndCylinderHigh;

        public byte CylinderLow;

        public ushort Cylinder => (ushort)(((SectorAndCylinderHigh & 0xC0) << 2) | CylinderLow);

        public byte Sector => (byte)(SectorAndCylinderHigh & 0x3F);

        public void SetValues(ushort cylinder, ushort head, ushort sector)
        {
            if (cylinder > MaxCylinder)
            {
                cylinder = MaxCylinder;
            }

            Head = (byte)head;
            SectorAndCylinderHigh = (byte)((sector & 0x3F) | ((cylinder >> 2) & 0xC0));
            CylinderLow = (byte)cylinder;
        }
    }
}
