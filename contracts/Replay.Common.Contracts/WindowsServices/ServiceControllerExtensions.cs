using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Replay.Common.Contracts.WindowsServices
{
    /// <summary>
    /// Reads what the service control manager keeps of a service.
    /// </summary>
    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// The service's executable: the registry's ImagePath with environment variables expanded,
        /// without quotes and arguments; null when the service has none.
        /// </summary>
        public static string GetImagePath(this ServiceController service)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.ServiceName))
            {
                var value = key?.GetValue("ImagePath") as string;
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                value = Environment.ExpandEnvironmentVariables(value).Trim();
                if (value.StartsWith("\"", StringComparison.Ordinal))
                {
                    var end = value.IndexOf('"', 1);
                    return end < 0 ? value.Substring(1) : value.Substring(1, end - 1);
                }

                var exe = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                return exe < 0 ? value : value.Substring(0, exe + 4);
            }
        }
    }
}
