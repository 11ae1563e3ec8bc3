/*
 * Checks how stored default credentials are copied onto each SQL virtual instance and handed out
 * as a separate default credentials object.
 */
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Implementation.Utilities;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public class MetadataCredentialsTests
    {
        [Fact]
        public void MapsDefaultCredentialsOntoVirtualInstances()
        {
            var credentials = new MetadataCredentials
            {
                DefaultCredentials = new BaseCredentials { UserName = @"CORP\sql", PasswordDecrypted = "secret" }
            };
            var instances = new[]
            {
                new SqlVirtualInstance { LocalInstanceName = "MSSQLSERVER", VirtualServerName = "SQLCL1" },
                new SqlVirtualInstance { LocalInstanceName = "SALES", VirtualServerName = "SQLCL2" },
            };

            // One entry per instance, in input order, pairing the local instance name with its
            // virtual server and carrying the defaults with Windows authentication switched on.
            var mapped = credentials.GetVirtualSqlCredentials(instances).ToList();
            Assert.Equal(new[] { "MSSQLSERVER/SQLCL1", "SALES/SQLCL2" }, mapped.Select(c => c.InstanceName + "/" + c.VirtualServerName));
            Assert.All(mapped, c => Assert.Equal((@"CORP\sql", "secret", true), (c.UserName, c.PasswordDecrypted, c.UseWindowsAuthentication)));
            // Without default credentials no instance gets an entry.
            Assert.Empty(new MetadataCredentials().GetVirtualSqlCredentials(instances));

            var defaults = credentials.GetDefaultCredentials();
            // The returned defaults are a copy, not the stored object.
            Assert.NotSame(credentials.DefaultCredentials, defaults);
            Assert.Equal((@"CORP\sql", "secret"), (defaults.UserName, defaults.PasswordDecrypted));
            // Called on a null reference, the extension still returns an object, with a null user
            // name.
            Assert.Null(((MetadataCredentials)null).GetDefaultCredentials().UserName);
        }
    }
}
