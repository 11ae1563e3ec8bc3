/*
 * Runs and manages one process on a remote machine entirely through WMI services.
 * StartProcessRemotely ends any process already running from the target path. It then copies a
 * local binaries tree into the remote folder through its share path, launches the executable there
 * and remembers its id and folder. AttachToProcess records the same two values for a process that
 * is already running. Wait and TerminateProcessAndDeleteBinaries use those remembered values, so
 * one of the two should be called first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
   public class RemoteProcessRunner : IRemoteProcessRunner
   {
      public RemoteProcessRunner(IWmiServices wmiServices)
      {
         _wmiServices = wmiServices;

      }

      public uint GetProcessIdByPath(string processExePath)
      {
         return _wmiServices.GetProcessForPath(processExePath);
      }

      public int GetProcessCountByName(string processName)
      {
         return _wmiServices.GetProcessInfos(new[] { processName }).Count();
      }

      public void AttachToProcess(string processExecutableName, string processRemoteBinariesDirectory)
      {
         string pathFUllName = Path.Combine(processRemoteBinariesDirectory, processExecutableName);
         // If the lookup yields 0, Wait returns true at once and termination is skipped.
         _processId = _wmiServices.GetProcessForPath(pathFUllName);

         _processRemoteBinariesDirectory = processRemoteBinariesDirectory;
      }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is normal.")]
      public void TerminateProcessAndDeleteBinaries()
      {
         try
         {
            TerminateProcess();
         }
         catch (Exception exception)
         {
            _logger.ErrorException(exception, "Exception has been thrown during terminating process call");
         }

         try
         {
            DeleteBinaries();
         }
         catch (Exception exception)
         {
            _logger.ErrorException(exception, "Exception has been thrown during deleting binaries call");
         }
      }

      public void StartProcessRemotely(
         string processExecutableName,
         string commandLine,
         string processLocalBinariesDirectory,
         string processRemoteBinariesDirectoryOnShare,
         string processRemoteBinariesDirectory)
      {
         // A process already running from the target executable path is ended before its binaries
         // are overwritten.
         string pathFUllName = Path.Combine(processRemoteBinariesDirectory, processExecutableName);
         uint processId = _wmiServices.GetProcessForPath(pathFUllName);

         if (processId != 0)
         {
            // terminate process
            _wmiServices.TerminateProcess(processId);
         }  

         // copy files from local directory
         CopyBinaries(processLocalBinariesDirectory, processRemoteBinariesDirectoryOnShare);

         // start remote process
         _processId = RunProcess(processExecutableName, commandLine, processRemoteBinariesDirectory);
         _processRemoteBinariesDirectory = processRemoteBinariesDirectory;
      }

      public bool Wait(CancellationToken cancellationToken)
      {
         // With no process recorded, this returns true without calling WMI; otherwise the result
         // is whatever WaitProcess reports.
         return _processId == 0 || _wmiServices.WaitProcess(_processId, cancellationToken);
      }

      private void CopyBinaries(string processLocalBinariesDirectory, string processRemoteBinariesDirectory)
      {
         // The destination is the share path, which is the remote folder as seen from this
         // machine.
         CopyDirectory(processLocalBinariesDirectory, processRemoteBinariesDirectory);
      }

      private uint RunProcess(string processExecutableName, string commandLine, string processRemoteBinariesDirectory)
      {
         // starting the agent remotely
         string remoteCommandLine = Path.Combine(processRemoteBinariesDirectory, processExecutableName);
         string remoteWorkingDirectory = Path.GetDirectoryName(remoteCommandLine);
         // For example, folder C:\Temp\X, executable HyperVAgent.exe and arguments A give
         // "C:\Temp\X\HyperVAgent.exe A", run with C:\Temp\X as the working directory.
         remoteCommandLine = string.Format(CultureInfo.InvariantCulture, "{0} {1}", remoteCommandLine, commandLine);

        uint processId = _wmiServices.CreateProcess(remoteCommandLine, remoteWorkingDirectory);

         // The assertion only runs in debug builds; in release, a 0 id is stored and later treated
         // as no process.
         Debug.Assert(processId != 0, "It is expect that process ID is not zero");

         return processId;
      }

      private void CopyDirectory(string sourceDir, string destinationDir)
      {
         // Recursively copy directory
         Directory.CreateDirectory(destinationDir);
         // The top folder is only created, not emptied, so files already there that the source
         // lacks are kept.
         CopyDirectoryInternal(sourceDir, destinationDir);
      }

      private void CopyDirectoryInternal(string sourceDir, string destDir)
      {
         // Copy files first
         foreach (string file in Directory.EnumerateFiles(sourceDir))
         {
            FileInfo f = new FileInfo(file); 
            string newFilePath = Path.Combine(destDir, f.Name);
            // Files with the same name in the destination are overwritten.
            f.CopyTo(newFilePath, true);
         }

         // Recursively iterate over all sub directories
         foreach (string subDirectory in Directory.EnumerateDirectories(sourceDir))
         {
            DirectoryInfo subDirInfo = new DirectoryInfo(subDirectory); 
            string newDestinationSubDir = Path.Combine(destDir, subDirInfo.Name);
            DirectoryInfo newDestinationSubDirInfo = new DirectoryInfo(newDestinationSubDir);
            // Unlike the top folder, an existing destination subfolder is deleted with all its
            // contents and rebuilt, so it ends up holding only what the source holds.
            if (newDestinationSubDirInfo.Exists)
            {
               newDestinationSubDirInfo.Delete(true);
            }

            newDestinationSubDirInfo.Create();
            CopyDirectoryInternal(subDirectory, newDestinationSubDir);
         }
      }

      private void DeleteBinaries()
      {
         // The folder is removed by a remote process, and the wait for it uses
         // CancellationToken.None rather than a caller's token.
         uint deleteFolderProcessId = _wmiServices.RemoveFolder(_processRemoteBinariesDirectory, string.Empty, true, true);
         _wmiServices.WaitProcess(deleteFolderProcessId, CancellationToken.None);
      }

      private void TerminateProcess()
      {
         if (_processId != 0)
         {
            _wmiServices.TerminateProcess(_processId);
         }
      }

      /// <summary>
      /// One logger is shared by all instances.
      /// </summary>
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
      private readonly IWmiServices _wmiServices;
      private uint _processId;
      private string _processRemoteBinariesDirectory;
   }
}
