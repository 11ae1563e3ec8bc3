/*
 * Tests the wrappers for shares, environment, services and user accounts against FakeWmi, mostly
 * by checking the order of the recorded calls. CreateWrapper wires the real share, environment and
 * user-account classes to one fake session, with FakeWmiServices standing in for the remote
 * process steps. The copy tests follow the whole sequence: the temp folder comes from the
 * environment, the folder is created, the process is awaited, the share is made, the file is
 * copied and the share is deleted. The other tests map WMI return codes to exceptions and
 * messages, and look for administrator group SIDs among a user's groups.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Contracts.WmiApi.UserAccounts;
using Replay.Common.Implementation.WmiApi;
using Replay.Common.Implementation.WmiApi.Environment;
using Replay.Common.Implementation.WmiApi.Services;
using Replay.Common.Implementation.WmiApi.Share;
using Replay.Common.Implementation.WmiApi.UserAccounts;
using Xunit;

namespace Replay.Common.Implementation.Tests.WmiApi
{
    public class WmiWrapperTests
    {
        /// <summary>
        /// The environment object is shared by the share helper and the wrapper, so both resolve
        /// the temp folder through the same session.
        /// </summary>
        private static WmiWrapper CreateWrapper(FakeWmi wmi)
        {
            var environment = new WmiEnvironment(wmi);
            return new WmiWrapper(wmi, new WmiShare(wmi, environment), environment, new FakeWmiServices(wmi), new WmiUserAccounts(wmi));
        }

        [Fact]
        public void CopyFileToTempLocationSharesCopiesAndUnshares()
        {
            var wmi = new FakeWmi();
            var wrapper = CreateWrapper(wmi);
            IDictionary<string, object> share = null;
            wmi.Rows = query => query.Contains("Win32_Environment") ? new[] { @"C:\Windows\Temp" } : null;
            // This keeps args[0] from the first invocation, which is the parameter dictionary of
            // the share creation, and reports success for every call.
            wmi.OnInvoke = (call, args) => { share = share ?? (IDictionary<string, object>)args[0]; return 0u; };

            var folder = Path.Combine(@"C:\Windows\Temp", "ReplayTmp");
            // The expected path is the temp folder from the environment query, joined with the
            // share name and then the file name.
            Assert.Equal(Path.Combine(folder, "agent.msi"), wrapper.CopyFileToTempLocation("agent.msi", "ReplayTmp", "srv01", "admin", "pw"));
            Assert.Equal(folder, share["Path"]);
            // After the SELECT queries are filtered out, the order must be: create the folder,
            // wait for its process, create the share, copy, delete the share.
            Assert.Equal(
                new[] { @"md C:\Windows\Temp ReplayTmp", "wait 42", "Win32_Share.Create", @"copy agent.msi to \\srv01\ReplayTmp", "Win32_Share.Name='ReplayTmp'.Delete" },
                wmi.Calls.Where(call => !call.StartsWith("SELECT")));

            // A share of that name is used at its own path, and still removed afterwards.
            wmi.Calls.Clear();
            // The row types must match what the wrapper queries for; here an existing share is
            // returned, so its own path D:\Tmp replaces the temp folder.
            wmi.Rows = query => query.Contains("Win32_Share") ? new[] { new ShareFolder { Name = "ReplayTmp", Path = @"D:\Tmp" } } : null;
            Assert.Equal(Path.Combine(@"D:\Tmp", "agent.msi"), wrapper.CopyFileToTempLocation("agent.msi", "ReplayTmp", "srv01", "admin", "pw"));
            Assert.DoesNotContain("Win32_Share.Create", wmi.Calls);
            Assert.Equal("Win32_Share.Name='ReplayTmp'.Delete", wmi.Calls.Last());
        }

        [Fact]
        public void FailedShareCarriesTheLocalizedReasonAndNothingIsCopied()
        {
            var wmi = new FakeWmi { Rows = query => query.Contains("Win32_Environment") ? new[] { @"C:\Temp" } : null };
            // Every invocation returns 22, so the share creation fails, and the asserts below
            // expect "Duplicate share." as the inner message.
            wmi.OnInvoke = (call, args) => 22u;

            var error = Assert.Throws<WmiShareException>(() => CreateWrapper(wmi).CopyFileToTempLocation("agent.msi", "ReplayTmp", "srv01", "admin", "pw"));
            Assert.Equal("Unable to create the share", error.Message);
            Assert.Equal("Duplicate share.", error.InnerException.Message);
            Assert.DoesNotContain(wmi.Calls, call => call.StartsWith("copy"));
        }

        [Fact]
        public void ServicesAndProcessesReportWmiResultCodes()
        {
            var wmi = new FakeWmi();
            var services = new WmiServices(wmi);

            // The process id is written into args[3] and success is returned; the "secret" array
            // is passed as the data to keep out of logs.
            wmi.OnInvoke = (call, args) => { args[3] = 4711u; return 0u; };
            Assert.Equal(4711u, services.CreateProcess("setup.exe /pw secret", new[] { "secret" }));
            wmi.OnInvoke = (call, args) => 9u;
            // Return code 9 becomes a WmiException with the message "Path not found.".
            Assert.Equal("Path not found.", Assert.Throws<WmiException>(() => services.CreateProcess("missing.exe")).Message);

            wmi.OnInvoke = (call, args) => 2u;
            var error = Assert.Throws<WmiException>(() => services.StartService("Replay Agent"));
            // The raw code stays on ResultCode next to the localized message, and the call is made
            // on the service's object path.
            Assert.Equal(2u, error.ResultCode);
            Assert.Equal("The user did not have the necessary access.", error.Message);
            Assert.Equal("Win32_Service.Name='Replay Agent'.StartService", wmi.Calls.Last());

            // A restart goes on to start the service when stopping it fails.
            wmi.Calls.Clear();
            wmi.Rows = query => new[] { new ServiceInfo { Name = "Replay Agent", Started = true } };
            // The service is reported as started, the stop returns 5 and the start succeeds;
            // Skip(1) leaves out the first recorded entry so only the two method calls are
            // compared.
            wmi.OnInvoke = (call, args) => call.EndsWith("StopService") ? 5u : 0u;
            services.RestartService("Replay Agent");
            Assert.Equal(new[] { "StopService", "StartService" }, wmi.Calls.Skip(1).Select(call => call.Split('.').Last()));
        }

        [Fact]
        public void IsUserAdminLooksForAnAdministratorsGroupSid()
        {
            var wmi = new FakeWmi();
            var accounts = new WmiUserAccounts(wmi);
            // The lambda captures sids, so reassigning it below changes the rows of the next
            // query; neither of these two SIDs is expected to count as an administrator.
            string[] sids = { "S-1-5-32-545", "S-1-5-21-100-200-300-513" };
            wmi.Rows = query => sids.Select(sid => new UserAccountGroup { Sid = sid });

            Assert.False(accounts.IsUserAdmin("bob", "pw", "CORP"));
            Assert.Equal(@"Associators Of {Win32_UserAccount.Name='bob',Domain='CORP'} Where AssocClass = Win32_GroupUser", wmi.Calls.Single());
            // A SID ending in -512 and S-1-5-32-544 are each expected to make the user an
            // administrator on their own.
            sids = new[] { "S-1-5-21-100-200-300-512" };
            Assert.True(accounts.IsUserAdmin("bob", "pw", "CORP"));
            sids = new[] { "S-1-5-32-544" };
            Assert.True(accounts.IsUserAdmin("bob", "pw", "CORP"));
        }
    }
}
