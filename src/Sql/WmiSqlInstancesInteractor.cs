/*
 * Finds SQL Server instances on a possibly remote host through WMI and reports the supported ones.
 * GetSupportedInstancesSummaryInfo connects with the given credentials and walks every
 * Win32_Service. It keeps the default instance and named MSSQL$ services that are not among the
 * excluded internal ones. It then takes the executable path from the service command line and asks
 * WMI for that file's version through CIM_Datafile. GetVersion maps the major part of that version
 * to a SqlServerVersion. Instances that come out as NotInstalled or as unsupported are dropped,
 * and the install path and volume are derived from the executable's folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.IO;

using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.Sql
{
    public class WmiSqlInstancesInteractor : IRemoteSqlInstancesInteractor
    {
        private const string MSPrefixInstance = "MSSQL$"; // prefix used for all sql instance services names (detecting)

        /// <summary>
        /// The server executable's folder; when the executable sits in it, the reported install
        /// path is its parent.
        /// </summary>
        private const string MSSqlBinDirectoryName = "Binn";

        // The versions are taken from http://social.msdn.microsoft.com/Forums/sqlserver/en-US/40535539-5174-4bec-aefa-ea3e51dc598b/how-to-get-sql-server-version-by-using-c-sharp-how-to-get-the-version-of-sql-server-which-iam?forum=transactsql
        private static readonly Version MSSql2005Version = new Version(2005, 0); // SQL Server 2005 its a number less than 2000 so they decided to give it its real build number

        /// <summary>
        /// GetVersion compares only the Major part of each constant, so minor parts such as the 50
        /// of the next one play no role.
        /// </summary>
        private static readonly Version MSSql2008Version = new Version(2007, 0);

        private static readonly Version MSSql2008R2Version = new Version(2009, 50);

        private static readonly Version MSSql2012Version = new Version(2011, 0);

        private static readonly Version MSSql2014Version = new Version(2014, 0);

        private static readonly Version MSSql2016Version = new Version(2015, 0);

        private static readonly Version MSSql2017Version = new Version(2017, 0);

        private static readonly Version MSSql2019Version = new Version(2019, 0);

        private static readonly Version MSSql2022Version = new Version(2022, 0);

        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public WmiSqlInstancesInteractor(IWmiWrapperFactory wmiWrapperFactory)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        /// <summary>
        /// There is no exception handling here. A failed WMI connection or query, or a Started
        /// value that bool.Parse cannot read, propagates to the caller.
        /// </summary>
        public IEnumerable<InstanceSummary> GetSupportedInstancesSummaryInfo(string host, string userName, string password)
        {
            var instanceSummaries = new List<InstanceSummary>();

            var wmiWrapper = _wmiWrapperFactory.Create(host, userName, password);

            foreach (ManagementObject sqlInstance in wmiWrapper.ExecuteQuery("SELECT * FROM Win32_Service"))
            {
                var instance = sqlInstance.GetPropertyValue("Name").ToString();

                var status = bool.Parse(sqlInstance.GetPropertyValue("Started").ToString()) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

                // && binds tighter than ||, so MSSQLSERVER is accepted as it is. A named service
                // must start with MSSQL$ and contain none of the three excluded names, compared
                // upper-cased.
                if (instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                    instance.StartsWith(MSPrefixInstance, StringComparison.OrdinalIgnoreCase) &&
                    !instance.ToUpperInvariant().Contains(SqlInstancesInteractor.MSBackupInstanceName.ToUpperInvariant()) &&
                    !instance.ToUpperInvariant().Contains(SqlInstancesInteractor.MSInternalInstance.ToUpperInvariant()) &&
                    !instance.ToUpperInvariant().Contains(SqlInstancesInteractor.MSInternalInstance2012.ToUpperInvariant()))
                {
                    // Progress is written to the console rather than to a logger.
                    Console.WriteLine("Service {0} found", instance);

                    var imagePath = sqlInstance.GetPropertyValue("PathName").ToString();

                    // Services whose command line yields no path are skipped without a version
                    // query.
                    imagePath = PathWrapper.ExtractPath(imagePath);
                    if (imagePath == null)
                        continue;

                    Console.WriteLine("SQL instance {0} command line is {1}", instance, imagePath);

                    // This costs one extra WMI query per matching service.
                    var version = GetInstanceVersion(imagePath, wmiWrapper);

                    Console.WriteLine("Version of {0} is {1}", instance, version);

                    // Only instances with a recognised version that is not in the unsupported set
                    // are reported.
                    if (version != SqlServerVersion.NotInstalled && !SqlInstancesInteractor.UnsupportedSqlServers.Contains(version))
                    {
                        var instanceSummary = new InstanceSummary
                        {
                            Name = string.Format(CultureInfo.InvariantCulture, instance.Replace(MSPrefixInstance, string.Empty), Array.Empty<object>()), // default naming
                            Version = version,
                            IsRunning = status == ServiceControllerStatus.Running
                        };

                        var installDirPath = Path.GetDirectoryName(imagePath);
                        DirectoryInfo di = new DirectoryInfo(installDirPath);
                        // For ...\MSSQL\Binn\sqlservr.exe the folder name is Binn, so the install
                        // path becomes ...\MSSQL. The name comparison is case-sensitive.
                        if (di.Name == MSSqlBinDirectoryName)
                            installDirPath = di.Parent.FullName;
                        instanceSummary.InstallPath = installDirPath;
                        // The volume is the root of the executable's folder, such as C:\, which is
                        // the same root as the install path.
                        instanceSummary.InstallVolume = new VolumeName(di.Root.FullName);

                        instanceSummaries.Add(instanceSummary);
                    }
                }
            }

            return instanceSummaries;
        }

        private static SqlServerVersion GetInstanceVersion(string imagePath, IWmiWrapper wmiWrapper)
        {
            var version = SqlServerVersion.NotInstalled;

            // Backslashes are doubled and single quotes escaped so the path fits inside the quoted
            // WQL string literal.
            var getVersionInfoQuery = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM CIM_Datafile WHERE Name = '{0}'", imagePath.Replace("\\", "\\\\").Replace("'", "\\'"));

            // With no matching file the result stays NotInstalled. If several rows come back, the
            // last one wins.
            foreach (ManagementObject fileInformation in wmiWrapper.ExecuteQuery(getVersionInfoQuery))
            {
                var versionString = fileInformation.GetPropertyValue("Version").ToString();

                version = GetVersion(new Version(versionString));
            }

            return version;
        }

        /// <summary>
        /// Only the Major part decides: a file version of 2019.x maps to SQL2019. A major matching
        /// none of the constants, such as 17, leaves NotInstalled.
        /// </summary>
        public static SqlServerVersion GetVersion(Version version)
        {
            var sqlServerVersion = SqlServerVersion.NotInstalled;

            // Product Name                         Version (ProductName)           Build (Version)
            // Microsoft SQL Server 2005            9.00.1399                       9.0.1399.0
            // Microsoft SQL Server 2008            10.0.1600.22                    10.0.1600.22
            // Microsoft SQL Server 2008 10.5 x64   10.50.1600.1                    10.50.1600.1
            // Microsoft SQL Server 2012            11.0.1738
            // Microsoft SQL Server 2014            12.0.2000.8
            // Microsoft SQL Server 2016            13.0.4422.0
            // Microsoft SQL Server 2017            14.0.1
            // Microsoft SQL Server 2019            15.0.2000.5
            // Microsoft SQL Server 2022            16.0.1000.6

            if (version.Major == MSSql2005Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2005;
            else if (version.Major == MSSql2008Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2008;
            else if (version.Major == MSSql2008R2Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2008R2;
            else if (version.Major == MSSql2012Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2012;
            else if (version.Major == MSSql2014Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2014;
            else if (version.Major == MSSql2016Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2016;
            else if (version.Major == MSSql2017Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2017;
            else if (version.Major == MSSql2019Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2019;
            else if (version.Major == MSSql2022Version.Major)
                sqlServerVersion = SqlServerVersion.SQL2022;

            return sqlServerVersion;
        }
    }
}
