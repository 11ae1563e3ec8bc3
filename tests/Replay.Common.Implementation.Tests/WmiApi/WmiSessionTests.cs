/*
 * Checks how WmiWrapperFactory wires sessions: each wrapper it creates is backed by the session
 * from the underlying factory. Only the overload that takes a retry count gives a retrying
 * wrapper. The test drives failures by swapping the FakeWmi Rows delegate and counts attempts
 * through a captured counter. It also checks that the environment lookup reads through the same
 * session, and checks the localized text for one return code.
 */
using System;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.WmiApi;
using Replay.Localization.Base.Contracts;
using Xunit;

namespace Replay.Common.Implementation.Tests.WmiApi
{
    public class WmiSessionTests
    {
        [Fact]
        public void FactoryWiresOneSessionAndOnlyTheRetryOverloadRetries()
        {
            var wmi = new FakeWmi();
            var sessions = new FakeWmiFactory(wmi);
            var factory = new WmiWrapperFactory(sessions);

            var retrying = factory.Create(@"\root\cimv2", 3, TimeSpan.FromMilliseconds(1));
            Assert.IsType<RetriableWmiWrapper>(retrying);
            // The retrying overload asks for the root path with the Default authentication level.
            Assert.Equal(@"\root\cimv2|Default", sessions.Calls.Single());
            Assert.Equal("srv01", retrying.HostName);

            int attempts = 0;
            // The first two attempts throw and the third returns no rows, so a limit of three
            // attempts ends in an empty result.
            wmi.Rows = query => ++attempts < 3 ? throw new WmiException("RPC server unavailable") : new ManagementObject[0];
            Assert.Empty(retrying.ExecuteQuery("SELECT * FROM Win32_Volume"));
            Assert.Equal(3, attempts);

            attempts = 0;
            // The condition is true on every attempt, so all three attempts fail and the last
            // exception reaches the caller.
            wmi.Rows = query => ++attempts > 0 ? throw new WmiException("down") : new ManagementObject[0];
            Assert.Throws<WmiException>(() => retrying.ExecuteQuery("SELECT * FROM Win32_Volume"));
            Assert.Equal(3, attempts);

            var plain = factory.Create("srv02", @"CORP\admin", "secret");
            Assert.IsType<WmiWrapper>(plain);
            // The factory records the host, the user and logExceptions=True, and not the password.
            Assert.Equal(@"srv02|CORP\admin|True", sessions.Calls.Last());
            attempts = 0;
            // Rows still throws on every call, and the single attempt shows that this wrapper does
            // not retry.
            Assert.Throws<WmiException>(() => plain.ExecuteQuery("SELECT * FROM Win32_Volume"));
            Assert.Equal(1, attempts);

            // The environment helper reads through the same session.
            wmi.Rows = query => query.Contains("Win32_Environment WHERE Name = \"TEMP\"") ? new[] { @"C:\Windows\Temp" } : null;
            Assert.Equal(@"C:\Windows\Temp", plain.GetValue("TEMP"));

            // The text a failed WMI method call reports for its return code.
            Assert.Equal("Access denied.", WmiDefinitions.ReturnCode.AccessDenied.ToLocalizedString());
        }
    }
}
