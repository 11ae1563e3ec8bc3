/*
 * Prepares what is needed to run an agent on a remote host and hands it to a new
 * RemoteHyperVAgent, without starting any process itself. Create and CreateForAppliance both go
 * through CreateRemoteHyperVAgentInternal. They differ only in the value that names the remote
 * agent folder and in the default for shutting the agent down on dispose. The internal method
 * builds a credentialed client for the agent URI, a process runner, a share helper and a WMI
 * connection. It then creates a folder under the remote TEMP directory, shares it, and passes all
 * of these along with the local binaries path to the agent.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Replay.Common.Client;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.WmiApi;
using Replay.Common.Implementation.WmiApi.Environment;
using Replay.Common.Implementation.WmiApi.Services;
using WCFClientBase;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
   public class RemoteHyperVAgentFactory : IRemoteHyperVAgentFactory
   {
      private const string HyperVAgentExeName = "HyperVAgent.exe";
      /// <summary>
      /// {0} is the remote TEMP value and {1} the folder key; for example, TEMP C:\Temp and key
      /// 8006 give C:\Temp\AppRecoveryHyperVAgent\8006.
      /// </summary>
      private const string HyperVAgentRemoteLocationTemplate = @"{0}\AppRecoveryHyperVAgent\{1}";

      [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#", Justification = "What?")]
      public RemoteHyperVAgentFactory(
         string remoteHyperVAgentUriTemplate,
         IRemoteProcessRunnerFactory remoteProcessRunnerFactory,
         IHyperVRemoteLocationShareFactory hyperVRemoteLocationShareFactory,
         ICommonClientFactory commonClientFactory)
      {
         // The URI template is formatted later with the host name as {0} and the port as {1}.
         _remoteHyperVAgentUriTemplate = remoteHyperVAgentUriTemplate;
         _remoteProcessRunnerFactory = remoteProcessRunnerFactory;
         _hyperVRemoteLocationShareFactory = hyperVRemoteLocationShareFactory;
         _commonClientFactory = commonClientFactory;
      }

      [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is factory class. Don't you familiar with factory pattern?")]
      public IRemoteHyperVAgent Create(
         string hostName,
         string userName,
         string password,
         uint port,
         Version hyperVAgentVersion,
         bool useRandomFolderForAgent,
         CancellationToken cancellationToken,
         int retryTimeoutInSeconds,
         bool shutdownRemoteHyperVAgentOnDispose = true)
      {
         // Passes the port as the folder key, so agents on different ports of one host get
         // separate folders.
         return CreateRemoteHyperVAgentInternal(hostName, userName, password, port, hyperVAgentVersion, useRandomFolderForAgent, cancellationToken, retryTimeoutInSeconds, port, shutdownRemoteHyperVAgentOnDispose);
      }

      [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is factory class. Don't you familiar with factory pattern?")]
      public IRemoteHyperVAgent CreateForAppliance(
         string hostName,
         string userName,
         string password,
         uint port,
         Version hyperVAgentVersion,
         bool useRandomFolderForAgent,
         CancellationToken cancellationToken,
         int retryTimeoutInSeconds,
         bool shutdownRemoteHyperVAgentOnDispose = false)
      {
         // Passes the agent version as the folder key instead of the port, so the folder is named
         // after Version.ToString(), e.g. 1.2.3.4. The default here leaves the agent running on
         // dispose.
         return CreateRemoteHyperVAgentInternal(hostName, userName, password, port, hyperVAgentVersion, useRandomFolderForAgent, cancellationToken, retryTimeoutInSeconds, hyperVAgentVersion, shutdownRemoteHyperVAgentOnDispose);
      }

      private IRemoteHyperVAgent CreateRemoteHyperVAgentInternal(
         string hostName,
         string userName,
         string password,
         uint port,
         Version hyperVAgentVersion,
         bool useRandomFolderForAgent,
         CancellationToken cancellationToken,
         int retryTimeoutInSeconds,
         object objectUsedInAgentPath,
         bool shutdownRemoteHyperVAgentOnDispose = true)
      {
         // For example, host hv01 and port 8006 fill {0} and {1} of the template; the Uri
         // constructor throws if the result is not a valid absolute URI.
         string url = string.Format(CultureInfo.InvariantCulture, _remoteHyperVAgentUriTemplate, hostName, port);
         Uri uri = new Uri(url);
         ICommonClient commonClient = _commonClientFactory.Create(uri);
         string domain;
         string username;
         // NetworkCredential needs the domain and user apart, so the login is split here; the
         // runner, share, WMI connection and agent below still receive the unsplit userName.
         NetworkHelper.ParseLoginStatic(userName, out domain, out username);
         NetworkCredential credential = new NetworkCredential(username, password, domain);
         commonClient.UseSpecificCredentials(credential);

         // The runner, the share helper and the WMI connection below each get their own
         // connection, built from the same credentials, timeout and token.
         IRemoteProcessRunner remoteProcessRunner = _remoteProcessRunnerFactory.Create(
            hostName,
            userName,
            password,
            retryTimeoutInSeconds,
            cancellationToken
            );
         IHyperVRemoteLocationShare remoteBinariesLocationShare = _hyperVRemoteLocationShareFactory.Create(
            hostName,
            userName,
            password,
            retryTimeoutInSeconds,
            cancellationToken);
         Wmi remoteMachineWmi = new Wmi(
            hostName,
            userName,
            password,
            retryTimeoutInSeconds,
            cancellationToken,
            true);
         WmiServices remoteMachineWmiServices = new WmiServices(remoteMachineWmi);
         WmiEnvironment remoteMachineEnvironment = new WmiEnvironment(remoteMachineWmi);

         // Agent remote location
         string definedTempFolder = remoteMachineEnvironment.GetValue("TEMP");
         // The folder key is written with its ToString under the invariant culture.
         string remoteTemporaryLocationForAgent = string.Format(CultureInfo.InvariantCulture, HyperVAgentRemoteLocationTemplate, definedTempFolder, objectUsedInAgentPath);
         if (useRandomFolderForAgent)
         {
            // A fresh GUID segment gives each call its own folder, e.g. ...\8006\<guid>, so
            // separate calls do not share one folder.
            remoteTemporaryLocationForAgent = Path.Combine(remoteTemporaryLocationForAgent, Guid.NewGuid().ToString());
         }
         // The folder is made by a remote process, and waiting for it means creation has finished
         // before a share is made on it. The wait uses CancellationToken.None, so the caller's
         // token cannot end it early.
         uint createFolderProcessId = remoteMachineWmiServices.CreateFolder(remoteTemporaryLocationForAgent, string.Empty);
         remoteMachineWmiServices.WaitProcess(createFolderProcessId, CancellationToken.None);

         // The returned share path is how this machine reaches the remote folder; the agent gets
         // both it and the remote-local path.
         string remoteTemporaryLocationForAgentShare = remoteBinariesLocationShare.CreateNetworkShareForRemoteLocation(remoteTemporaryLocationForAgent, false);

         // Binaries are taken from a HyperVAgent folder beside the executing assembly. CodeBase is
         // a file URI, so LocalPath turns it into a file-system path.
         string localLocationForAgent = Path.Combine(
            Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath),
            "HyperVAgent");
         // Only the port is set, so the started agent gets the same port the client URI was built
         // with.
         HyperVAgentCommandLine commandLine = new HyperVAgentCommandLine { Port = port };

         // The client, runner, share and WMI services pass to the agent; nothing in this method
         // disposes them.
         RemoteHyperVAgent remoteHyperVAgent = new RemoteHyperVAgent(
            commonClient,
            remoteProcessRunner,
            remoteBinariesLocationShare,
            remoteMachineWmiServices,
            _commonClientFactory,
            _hyperVRemoteLocationShareFactory,
            HyperVAgentExeName,
            localLocationForAgent,
            remoteTemporaryLocationForAgentShare,
            remoteTemporaryLocationForAgent,
            commandLine,
            hyperVAgentVersion,
            userName,
            password,
            hostName,
            _remoteHyperVAgentUriTemplate,
            shutdownRemoteHyperVAgentOnDispose);

         return remoteHyperVAgent;
      }

      private readonly IRemoteProcessRunnerFactory _remoteProcessRunnerFactory;
      private readonly IHyperVRemoteLocationShareFactory _hyperVRemoteLocationShareFactory;
      private readonly ICommonClientFactory _commonClientFactory;
      private readonly string _remoteHyperVAgentUriTemplate;
   }
}
