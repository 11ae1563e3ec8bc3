namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    using Replay.Common.Contracts.Export;

    /// <summary>
    /// Helpers around the disk library's files.
    /// </summary>
    public static class VmdkVirtualDiskHelper
    {
        private const string HostNameField = "hostname=";
        private const string ProcessField = "process=";

        /// <summary>
        /// The library keeps a disk's lock as a folder "&lt;disk path&gt;.lck" holding one lock
        /// file (*.lck) per holder, whose lines "hostname=..." and "process=..." name the holder's
        /// machine and process. The lock is the core service's when there is a lock file and every
        /// one names this machine and, as holder, this process (the core service) or one of the
        /// job's VMware proxy processes (VMProxy_&lt;job type&gt;_&lt;first segment of the job
        /// id&gt;, with or without a _N counter).
        /// </summary>
        public static bool IsLockedByCoreService(string lockFolderPath, VMProxyProcessDescription proxyProcessDescription)
        {
            if (!Directory.Exists(lockFolderPath))
            {
                return false;
            }

            string[] lockFiles = Directory.GetFiles(lockFolderPath, "*.lck");
            if (lockFiles.Length == 0)
            {
                return false;
            }

            string coreServiceName;
            using (var currentProcess = Process.GetCurrentProcess())
            {
                coreServiceName = currentProcess.ProcessName;
            }

            string proxyName = proxyProcessDescription == null
                ? null
                : string.Format(CultureInfo.InvariantCulture, "VMProxy_{0}_{1}", proxyProcessDescription.ProcessJobType, proxyProcessDescription.Id.ToString().Split('-')[0]);

            return lockFiles.All(lockFile =>
            {
                string[] lines = File.ReadAllLines(lockFile);
                string hostName = ReadField(lines, HostNameField);
                string holder = ReadField(lines, ProcessField);
                return string.Equals(hostName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    && holder != null
                    && (string.Equals(holder, coreServiceName, StringComparison.OrdinalIgnoreCase)
                        || (proxyName != null && holder.StartsWith(proxyName, StringComparison.OrdinalIgnoreCase)));
            });
        }

        private static string ReadField(string[] lines, string field)
        {
            return lines.Where(line => line.StartsWith(field, StringComparison.Ordinal))
                .Select(line => line.Substring(field.Length).Trim())
                .FirstOrDefault();
        }
    }
}
