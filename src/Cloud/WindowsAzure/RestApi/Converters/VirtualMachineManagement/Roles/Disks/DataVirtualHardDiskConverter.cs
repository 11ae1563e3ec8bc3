/*
 * Converts a contract data disk to the library's DataVirtualHardDisk, writing host caching as a
 * string and Lun as the logical unit number, and setting optional members only when present.
 */
using Microsoft.WindowsAzure.Management.Compute.Models;
using System;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.Disks
{
    public static class DataVirtualHardDiskConverter
    {
        public static DataVirtualHardDisk ToDataVirtualHardDisk(this Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks.DataVirtualHardDisk disk)
        {
            var dataVirtualHardDisk = new DataVirtualHardDisk
            {
                HostCaching = disk.HostCaching.ToString(),
                LogicalUnitNumber = disk.Lun
            };

            if(!String.IsNullOrEmpty(disk.DiskLabel)) { dataVirtualHardDisk.Label = disk.DiskLabel; }
            if(!String.IsNullOrEmpty(disk.DiskName)) { dataVirtualHardDisk.Name = disk.DiskName; }
            // The size is copied only when positive; zero leaves the library default.
            if(disk.LogicalDiskSizeInGb > 0)
            {
                dataVirtualHardDisk.LogicalDiskSizeInGB = disk.LogicalDiskSizeInGb;
            }
            // new Uri throws UriFormatException for text that is not an absolute URI, so a bad
            // link stops the whole role conversion.
            if(!String.IsNullOrEmpty(disk.SourceMediaLink))
            {
                dataVirtualHardDisk.SourceMediaLink = new Uri(disk.SourceMediaLink);
            }

            return dataVirtualHardDisk;
        }
    }
}
