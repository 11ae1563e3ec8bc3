using System.Collections.Generic;
using System.Threading;

namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// Services, processes and folders of a host, driven over WMI.
    /// </summary>
    public interface IWmiServices
    {
        void DeleteService(string serviceName, bool withRetries = false);

        void StartService(string serviceName, bool withRetries = false);

        void StopService(string serviceName, bool withRetries = false);

        void RestartService(string serviceName, bool withRetries = false);

        void CreateService(string serviceName, string displayName, string pathName, bool withRetries = false);

        bool IsServiceExist(string serviceName);

        ServiceInfo GetServiceInfo(string serviceName);

        IEnumerable<ServiceInfo> GetServiceInfos(IEnumerable<string> serviceNames);

        uint CreateProcess(string commandLine, string currentDirectory = null);

        uint CreateProcess(string commandLine, string[] dataToNotLog, string currentDirectory = null);

        void TerminateProcess(uint processId);

        uint GetProcessForPath(string processExePath);

        uint CreateFolder(string path, string folderName);

        uint RemoveFolder(string path, string folderName, bool withFiles, bool withShares = false);

        ProcessInfo GetProcessInfo(uint processId);

        IEnumerable<ProcessInfo> GetProcessInfos(IEnumerable<string> processNames);

        ProcessInfo GetProcessInfo(string processName);

        bool WaitProcess(uint processId, CancellationToken cancellationToken);

        string CopyFileToTempLocation(string filePath, string shareName, string hostName, string userName, string password);

        int CreateProcessAndWaitForExit(string commandLine, string[] dataToNotLog, CancellationToken cancellationToken, string startFolder = null);

        int CreateProcessAndWaitForExit(string commandLine, CancellationToken cancellationToken, string startFolder = null);
    }
}
