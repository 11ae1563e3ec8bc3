/*
 * Opens a WMI connection to a Hyper-V host and settles which Hyper-V version it will be used with.
 * Versions 3 and 4 go straight to the v2 namespace, and other explicit versions go to the v1
 * namespace. DetectAutomatically and Version2 probe the v2 namespace first and fall back to v1
 * only when WMI reports a management error. The chosen Wmi and the final version are wrapped in
 * HyperVWmiConnection.
 */
using System.Linq;

using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.WmiApi;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
	/// <summary>
	/// The hyper-v wmi connection factory.
	/// <see cref="IHyperVWmiConnectionFactory"/>
	/// </summary>
	public class HyperVWmiConnectionFactory : IHyperVWmiConnectionFactory
	{
		public const string WmiRootV1 = @"root\virtualization";
		public const string WmiRootV2 = @"root\virtualization\v2";

		private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public IHyperVWmiConnection Create(string hyperVServerAddress, string userName, string password, HyperVVersion version)
		{
			IWmi wmi;
			HyperVVersion finalVersion;
			switch (version)
			{
				case HyperVVersion.Version3:
				case HyperVVersion.Version4:
					wmi = new Wmi(hyperVServerAddress, userName, password, WmiRootV2, System.Management.AuthenticationLevel.Default, true);
					finalVersion = version;
					break;

				case HyperVVersion.DetectAutomatically:
				case HyperVVersion.Version2:

					// try to use WMI V2 in case of both versions
					try
					{
						wmi = new Wmi(hyperVServerAddress, userName, password, WmiRootV2, System.Management.AuthenticationLevel.Default, true);
						// The query only checks that the v2 classes answer, and its results are
						// disposed straight away; success yields Version3 even when Version2 was
						// requested.
						var theSameWmiVersionV2 = wmi.ExecuteQuery("select * from Msvm_VirtualSystemSettingData", true);
						theSameWmiVersionV2?.ForEach(x => x.Dispose());

						finalVersion = HyperVVersion.Version3;
					}
					catch (WmiException v2Exception)
					{
						// Only failures carrying a ManagementException lead on to the v1 fallback;
						// all others are rethrown from CheckInnerException.
						CheckInnerException(v2Exception);
						_logger.DebugException(v2Exception, "Unable to create wmi connection to '{0}' namespace. Connecting to '{1}'", WmiRootV2, WmiRootV1);

						// continue to fallback logic

						try
						{
							wmi = new Wmi(hyperVServerAddress, userName, password, WmiRootV1, System.Management.AuthenticationLevel.Default, true);
							var theSameWmiVersionV1 = wmi.ExecuteQuery("select * from Msvm_VirtualSystemGlobalSettingData", true);
							theSameWmiVersionV1?.ForEach(x => x.Dispose());

							// A requested Version2 stays Version2, while DetectAutomatically
							// becomes Version1.
							finalVersion = version == HyperVVersion.Version2 ? HyperVVersion.Version2 : HyperVVersion.Version1;
						}
						catch (WmiException ex)
						{
							CheckInnerException(ex);
							_logger.DebugException(ex, "Unable to detect Hyper-V version");
							// Both namespaces failed with management errors, so the version cannot
							// be determined and a localized HyperVException is raised.
							throw new HyperVException(VirtualizationLocalization.CannotDetectHyperVVersion);
						}
					}

					break;

				default:
					wmi = new Wmi(hyperVServerAddress, userName, password, WmiRootV1, System.Management.AuthenticationLevel.Default, true);
					finalVersion = version;
					break;
			}

			var hyperVWmiConnection = new HyperVWmiConnection(wmi, finalVersion);
			return hyperVWmiConnection;
		}

		/// <summary>
		/// Looks for a ManagementException either directly inside ex or one level deeper when the
		/// inner exception is another WmiException; if none is found, ex is thrown again from here.
		/// </summary>
		private static void CheckInnerException(WmiException ex)
		{
			var inner = ex.InnerException as System.Management.ManagementException;
			if (inner == null && ex.InnerException is WmiException)
			{
				inner = ex.InnerException.InnerException as System.Management.ManagementException;
			}

			if (inner == null)
			{
				throw ex;
			}
		}
	}
}
