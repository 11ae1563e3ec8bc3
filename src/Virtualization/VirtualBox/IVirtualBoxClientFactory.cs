/*
 * Creates VirtualBox clients, either local on Windows under supplied credentials or remote on
 * Linux over an SSH session.
 */
using Replay.Common.SSHClient;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
	public interface IVirtualBoxClientFactory
	{
		IVirtualBoxClient CreateImpersonatedWindowsLocal(string userName, string password);

		IVirtualBoxClient CreateLinuxRemote(SshSessionParameters sshSessionParameters);
	}
}
