namespace Replay.Common.Implementation.NetworkAccess
{
	/// <summary>
	/// Maps, authenticates and checks network shares with explicit credentials.
	/// </summary>
	public interface INetworkShareMapper
	{
		/// <summary>
		/// Answers if an argument is a network logical path or not.
		/// </summary>
		/// <param name="path">Any string, e.g. a local path or a network logical path</param>
		/// <returns>True if the path is a network logical path, false otherwise.</returns>
		bool IsNetworkPath(string path);

		/// <summary>
		/// Maps a network logical path to a local drive name.
		/// </summary>
		/// <param name="networkPath">Network logical path</param>
		/// <param name="userName">User name to connect to the network share</param>
		/// <param name="password">Password to connect to the network share</param>
		/// <returns>Local drive name, e.g. "Z:"</returns>
		string MapNetworkPathToLocalDrive(string networkPath, string userName, string password);

		/// <summary>
		/// Authenticates in the shared network location.
		/// </summary>
		/// <param name="networkPath">Network logical path</param>
		/// <param name="userName">User name to connect to the network share</param>
		/// <param name="password">Password to connect to the network share</param>
		void AuthenticateNetworkPath(string networkPath, string userName, string password);

		/// <summary>
		/// Disconnects a local drive mapped to a network path.
		/// </summary>
		/// <param name="localPath">Local logical path to disconnect, e.g. "Z:"</param>
		/// <returns>True is a drive has been unmapped successfully, false otherwise.</returns>
		bool UnmapNetworkPath(string localPath);

		/// <summary>
		/// Answers if the operation system user on whose behalf the service is running
		/// has writing permissions for the network path passed as an argument.
		/// </summary>
		/// <param name="networkPath">Network logical path</param>
		/// <param name="userName">User name to connect to the network share</param>
		/// <param name="password">Password to connect to the network share</param>
		bool HasWritePermissions(string networkPath, string userName, string password);
	}
}
