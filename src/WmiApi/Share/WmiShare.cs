/*
 * Manages network shares on the connected machine through WMI. It creates, lists and deletes
 * Win32_Share entries, lists Win32_ServerConnection rows, and deletes the sessions behind a
 * share's connections. CreateShare passes a nested Win32_SecurityDescriptor as the Access argument
 * of Win32_Share.Create. Create and Delete return a uint status that CheckResult turns into a
 * logged WmiException, which the public methods rewrap as WmiShareException. Names placed in WQL
 * text are escaped first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.WmiApi.Share
{
	public class WmiShare : IWmiShare
	{
		private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private readonly IWmi _wmi;
		/// <summary>
		/// Trustee SID that CreateSecurityDescriptorByPermission uses when no allowed group is
		/// given.
		/// </summary>
		private static readonly byte[] AnyoneSid = new byte[] { 1, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0 };
		private readonly IWmiEnvironment _wmiEnvironment;

		#region Constructors

		public WmiShare(IWmi wmi, IWmiEnvironment wmiEnvironment)
		{
			_wmi = wmi;
			_wmiEnvironment = wmiEnvironment;
		}

		#endregion

		#region Properties

		public string HostName
		{
			get { return _wmi.HostName; }
		}

		public string UserName
		{
			get { return _wmi.UserName; }
		}

		public string Password
		{
			get { return _wmi.Password; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// The descriptor always carries the full permission from GetFullPermision, so the ACE mask
		/// is FullPremision; shareAllowedGroup only chooses who receives it.
		/// </summary>
		public void CreateShare(string localPath, string shareName, string shareDescription, string shareAllowedGroup = null)
		{
			// Trailing backslashes are trimmed only past three characters, so a drive root such as
			// C:\ keeps its backslash while C:\Data\ becomes C:\Data.
			var path = localPath.Length > 3 ? localPath.TrimEnd('\\') : localPath;
			// The security descriptor is built while this dictionary is initialized, before the
			// try block, so a missing allowed group surfaces as the plain WmiException from
			// CreateSecurityDescriptorByPermission rather than as a WmiShareException.
			var parameters = new Dictionary<string, object>
			{
				{ "Access", CreateSecurityDescriptorByPermission(GetFullPermision(), shareAllowedGroup) },
				{ "Name", shareName },
				{ "Path", path },
				{ "Description", shareDescription },
				{ "Type", 0 }
			};

			var result = (uint)_wmi.Invoke("Win32_Share", "Create", parameters);
			try
			{
				CheckResult(result);
			}
			catch (WmiException wmiEx)
			{
				throw new WmiShareException(SafeFormatter.Format(
					WmiApiLocalization.Culture, WmiApiLocalization.CannotCreateShare, localPath), wmiEx);
			}
		}

		public IEnumerable<ShareFolder> EnumShares()
		{
			var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_Share");
			return _wmi.ExecuteQuery(query, share => CreateShareFolder(share));
		}

		public void DeleteShare(string shareName)
		{
			// Produces an object path such as Win32_Share.Name='Data'; escaping keeps a quote or
			// backslash in the name from ending the literal early.
			var managementPath = string.Format(CultureInfo.InvariantCulture,
				"{0}.{1}='{2}'", "Win32_Share", "Name", EscapeWqlString(shareName));

			object[] objArgs = new object[0];

			var result = (uint)_wmi.InvokeObject(managementPath, "Delete", objArgs);
			try
			{
				CheckResult(result);
			}
			catch (WmiException wmiEx)
			{
				throw new WmiShareException(WmiApiLocalization.CannotDeleteShare, wmiEx);
			}
		}

		public IEnumerable<ShareConnection> EnumSharesConnections()
		{
			var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_ServerConnection");
			return _wmi.ExecuteQuery(query, shareconnection => CreateShareConnection(shareconnection));
		}

		public void TerminateSessions(string shareName)
		{
			var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE ShareName='{1}'", "Win32_ServerConnection", EscapeWqlString(shareName));
			// This ExecuteQuery overload hands the whole result collection to the callback, which
			// deletes each Win32_ServerSession related to every matching connection.
			_wmi.ExecuteQuery(query, collection =>
				{
					foreach (ManagementObject connection in collection)
					{
						using (var sessions = connection.GetRelated("Win32_ServerSession"))
						{
							foreach (ManagementObject session in sessions)
							{
								session.Delete();
							}
						}
					}
				});
		}

		/// <summary>
		/// Objects are created inside out because each level embeds the one before it: the trustee
		/// goes into the ACE, and the ACE goes into the descriptor's DACL.
		/// </summary>
		private ManagementObject CreateSecurityDescriptorByPermission(FileIOPermission permission, string shareAllowedGroup)
		{
			byte[] sidByteArray = null;
			if (!string.IsNullOrEmpty(shareAllowedGroup))
			{
				if (!_wmiEnvironment.IsGroupExist(shareAllowedGroup))
				{
					var messageString = SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.WmiGroupDoesNotExist, shareAllowedGroup);
					throw new WmiException(messageString);
				}

				// The existence check above goes through _wmiEnvironment, while
				// NTAccount.Translate resolves the name to a SID in the process running this code.
				var groupAccount = new NTAccount(shareAllowedGroup);
				var groupIdentifier = (SecurityIdentifier)groupAccount.Translate(typeof(SecurityIdentifier));
				sidByteArray = new byte[groupIdentifier.BinaryLength];
				groupIdentifier.GetBinaryForm(sidByteArray, 0);
			}

			var trustee = new Dictionary<string, object>
			{
				{ "SID", sidByteArray != null && sidByteArray.Any() ? sidByteArray : AnyoneSid }
			};

			var trusteeClass = _wmi.CreateManagementClass("Win32_Trustee", trustee);
			var ace = new Dictionary<string, object>
			{
				{ "AccessMask", GetAccessByPermissionAccess(permission) },
				{ "AceFlags", AceFlags.ObjectInherit | AceFlags.ContainerInherit },
				{ "AceType", AceType.AccessAllowed },
				{ "Trustee", trusteeClass }
			};

			var aceClass = _wmi.CreateManagementClass("Win32_Ace", ace);
			// The DACL holds this single entry, so the chosen trustee is the only one the
			// descriptor grants access to.
			var securityDescriptor = new Dictionary<string, object>
			{
				{ "ControlFlags", 4 },
				{ "DACL", new object[] { aceClass } }
			};

			var securityDescriptorClass = _wmi.CreateManagementClass("Win32_SecurityDescriptor", securityDescriptor);
			return securityDescriptorClass;
		}

		[Flags]
		private enum AcePrivileges
		{
			FileListDirectory = 0x00000001,   // FILE_LIST_DIRECTORY
			FileAddFile = 0x00000002,   // FILE_ADD_FILE
			FileAddSubdirectory = 0x00000004,   // FILE_ADD_SUBDIRECTORY
			FileReadAttributes = 0x00000080,   // FILE_READ_ATTRIBUTES
			FullPremision = 0x001F01FF,   // FILE_ALL_ACCESS
		}

		/// <summary>
		/// Convert maps missing (null) properties to defaults: 0, false, an empty string or
		/// DateTime.MinValue.
		/// </summary>
		private static ShareFolder CreateShareFolder(ManagementBaseObject share)
		{
			return new ShareFolder
			{
				AccessMask = Convert.ToUInt32(share["AccessMask"], CultureInfo.InvariantCulture),
				AllowMaximum = Convert.ToBoolean(share["AllowMaximum"], CultureInfo.InvariantCulture),
				Caption = Convert.ToString(share["Caption"], CultureInfo.InvariantCulture),
				Description = Convert.ToString(share["Description"], CultureInfo.InvariantCulture),
				InstallDate = Convert.ToDateTime(share["InstallDate"], CultureInfo.InvariantCulture),
				MaximumAllowed = Convert.ToUInt32(share["MaximumAllowed"], CultureInfo.InvariantCulture),
				Name = Convert.ToString(share["Name"], CultureInfo.InvariantCulture),
				Path = Convert.ToString(share["Path"], CultureInfo.InvariantCulture),
				Status = Convert.ToString(share["Status"], CultureInfo.InvariantCulture),
				ShareType = (ShareType)Convert.ToUInt32(share["Type"], CultureInfo.InvariantCulture)
			};
		}

		private static ShareConnection CreateShareConnection(ManagementBaseObject shareConnection)
		{
			return new ShareConnection
			{
				ShareName = Convert.ToString(shareConnection["ShareName"], CultureInfo.InvariantCulture),
				UserName = Convert.ToString(shareConnection["UserName"], CultureInfo.InvariantCulture),
			};
		}

		/// <summary>
		/// Maps the AllFiles access flags bit by bit, but Write overrides everything and returns
		/// FullPremision at once. Example: Read plus Append gives FileReadAttributes | FileAddFile
		/// | FileAddSubdirectory, which is 0x86; no flags gives 0.
		/// </summary>
		private static AcePrivileges GetAccessByPermissionAccess(FileIOPermission permission)
		{
			AcePrivileges result = 0;
			if ((permission.AllFiles & FileIOPermissionAccess.PathDiscovery) != 0)
				result |= AcePrivileges.FileListDirectory;

			if ((permission.AllFiles & FileIOPermissionAccess.Read) != 0)
				result |= AcePrivileges.FileReadAttributes;

			if ((permission.AllFiles & FileIOPermissionAccess.Append) != 0)
				result |= AcePrivileges.FileAddFile | AcePrivileges.FileAddSubdirectory;

			if ((permission.AllFiles & FileIOPermissionAccess.Write) != 0)
				return AcePrivileges.FullPremision;

			return result;
		}

		/// <summary>
		/// AllAccess includes Write, so GetAccessByPermissionAccess turns this permission into
		/// FullPremision.
		/// </summary>
		private static FileIOPermission GetFullPermision()
		{
			return new FileIOPermission(PermissionState.None) { AllFiles = FileIOPermissionAccess.AllAccess };
		}

		/// <summary>
		/// Zero means success. Any other code gets the localized ShareErrorCode text when it is a
		/// defined member, else a generic unknown-error message; the code is logged, then thrown as
		/// a WmiException.
		/// </summary>
		private static void CheckResult(uint result)
		{
			if (result == 0)
			{
				return;
			}

			string messageString;
			if (Enum.IsDefined(typeof(ShareErrorCode), (int)result))
			{
				var shareErrorCode = (ShareErrorCode)(int)result;
				messageString = shareErrorCode.ToLocalizedString();
			}
			else
			{
				messageString = WmiApiLocalization.UnknownNetworkShareManipulationError;
			}

			_logger.Error(messageString, result);
			throw new WmiException(messageString);
		}

		/// <summary>
		/// Backslashes are doubled before quotes are escaped, so the backslash added in front of a
		/// quote is not doubled again: O'Brien becomes O\'Brien and a\b becomes a\\b. Null passes
		/// through.
		/// </summary>
		private static string EscapeWqlString(string value)
		{
			return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		#endregion
	}
}
