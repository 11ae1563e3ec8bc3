/*
 * Converts a contract operating system disk to the library's OSVirtualHardDisk. Host caching and
 * the operating system are written as strings, and label, name, media link and source image are
 * set only when non-empty.
 */
using Microsoft.WindowsAzure.Management.Compute.Models;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks;
using System;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.Disks
{
    public static class OperatingSystemVirtualHardDiskConverter
    {
        public static OSVirtualHardDisk ToOperatingSystemVirtualHardDisk(this OperatingSystemVirtualHardDisk disk)
        {
            var osVirtualHardDisk = new OSVirtualHardDisk
            {
                HostCaching = disk.HostCaching.ToString(),
                OperatingSystem = disk.OperatingSystem.ToString()
            };
            if(!String.IsNullOrEmpty(disk.DiskLabel)) { osVirtualHardDisk.Label = disk.DiskLabel; }
            if(!String.IsNullOrEmpty(disk.DiskName)) { osVirtualHardDisk.Name = disk.DiskName; }
            // The contract's SourceMediaLink lands in MediaLink here, not in a source property;
            // invalid or relative text makes new Uri throw UriFormatException.
            if(!String.IsNullOrEmpty(disk.SourceMediaLink))
            {
                osVirtualHardDisk.MediaLink = new Uri(disk.SourceMediaLink);
            }
            if(!String.IsNullOrEmpty(disk.SourceImageName))
            {
                osVirtualHardDisk.SourceImageName = disk.SourceImageName;
            }

            return osVirtualHardDisk;
        }
    }
}
