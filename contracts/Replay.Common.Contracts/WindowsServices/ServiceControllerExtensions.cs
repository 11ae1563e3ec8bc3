using System;
using System.ServiceProcess;
using Microsoft.Win32;
using Replay.Common.Contracts.Utilities;

namespace Replay.Common.Contracts.WindowsServices
{
    public static class ServiceControllerExtensions
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// The path of the service's executable, read from its ImagePath in the registry with
        /// environment variables expanded and arguments removed; null when the service has none.
        /// </summary>
        public static string GetImagePath(this ServiceController service)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + service.ServiceName))
            {
                var imagePath = key?.GetValue("ImagePath") as string;
                return imagePath == null ? null : PathWrapper.ExtractPath(Environment.ExpandEnvironmentVariables(imagePath));
            }
        }
    }
}
